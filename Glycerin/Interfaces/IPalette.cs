/*
 * Contract for palette lookup by palette and color index.
 */
namespace Glycerin.Interfaces
{
    public interface IPalette
    {
        int this[int palnr, int index] { get; }
        int this[int index] { get; }
        int PaletteCount { get; }
        int GetColorCount(int index);
    }
}
