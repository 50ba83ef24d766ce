/*
 * Per-cell tile index, palette number and flip flags.
 */
namespace Glycerin.Interfaces
{
    public interface ITileMap
    {
        int Width { get; }
        int Height { get; }
        void GetData(int index, out int tileIdx, out int palNr, out bool flipX, out bool flipY);
    }
}
