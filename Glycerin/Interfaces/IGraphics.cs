/*
 * Contract for tiled image data: its size, a format code, and copying single tiles, raw byte
 * ranges or sub-rectangles into caller buffers.
 */
namespace Glycerin.Interfaces
{
    public interface IGraphics
    {
        int Width { get; }
        int Height { get; }
        uint Format { get; }
        
        
        byte[] GetTile(int index);
        void GetTile(byte[] outdata, int offset, int tileidx, int scanWidth);
        void GetData(byte[] outdata, int outOffset, int inOffset, int length);
        void GetSubImage(byte[] outdata, int outoffset, int inOffset, int width, int height);
    }
}
