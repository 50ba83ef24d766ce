/*
 * Runs Program.CreateWindow on files saved into a temporary folder for each test and compares
 * every pixel of the shown bitmap with one worked out independently. Palette and tiles are built
 * so that each colour and each pixel position differs, so a wrong tile, palette, flip or offset
 * changes a pixel. Dispose deletes the folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Glycerin;
using Glycerin.Graphics2D;
using Xunit;
using static GlycerinMapViewer.Tests.NitroBytes;

namespace GlycerinMapViewer.Tests
{
    public class ViewerTests : IDisposable
    {
        /// <summary>
        /// A new GUID folder for every instance keeps the files of each test apart.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string Save(string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        // Three 16-colour palettes, every colour another: colour i has red i % 32 and blue i / 32.
        string Palette()
        {
            // 48 colours make three 16-colour palettes; colour i is written as BGR555 with red i %
            // 32 and blue i / 32 in bits 10 to 14.
            return Save("palette.NCLR", Nclr(3, Enumerable.Range(0, 48).Select(i => (ushort)(i % 32 | i / 32 << 10)).ToArray()));
        }

        static int Argb(int colour)
        {
            // Expands the 5-bit red and blue as NCLR does: colour 40 has red 8 and blue 1, giving
            // 0xFF400008.
            return unchecked((int)0xFF000000) | colour % 32 << 19 | colour / 32 << 3;
        }

        // Four 4-bit tiles in which no two pixels of a row or a column are alike.
        static int Pixel(int tile, int x, int y)
        {
            // One step a column and three a row, modulo 16, give 8 different values along any row
            // or column of a tile.
            return (tile * 5 + x + 3 * y) % 16;
        }

        string Tiles()
        {
            byte[] data = new byte[4 * 32];
            for (int i = 0; i < data.Length * 2; i++)
                data[i / 2] |= (byte)(Pixel(i / 64, i % 8, i % 64 / 8) << (i % 2 * 4));
            // One tile wide and four tall, 128 bytes of 4-bit pixels.
            return Save("tiles.NCGR", Ncgr(3, 1, 4, data));
        }

        static Bitmap Shown(Form window)
        {
            // The panel is the window's only control, so it is Controls[0].
            return (Bitmap)((PictureBox)window.Controls[0]).Image;
        }

        [Fact]
        public void ATileMapShowsTheTilesOfItsEntriesInTheirPalettesAndFlips()
        {
            var entries = new (int tile, int palette, bool flipH, bool flipV)[] { (1, 0, false, false), (2, 1, true, false), (3, 2, false, true), (1, 1, true, true) };
            // A 16x16 map holds two rows of two tiles, filled row by row, so entry e is at tile
            // column e % 2 and row e / 2.
            string map = Save("map.NSCR", Nscr(16, 16, entries.Select(e => (ushort)(e.tile | (e.flipH ? 0x400 : 0) | (e.flipV ? 0x800 : 0) | e.palette << 12)).ToArray()));

            using (Form window = Program.CreateWindow(new[] { map, Tiles(), Palette() }))
            {
                Bitmap shown = Shown(window);
                Assert.Equal("map.NSCR", window.Text);
                Assert.Equal(new Size(16, 16), shown.Size);
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        var e = entries[y / 8 * 2 + x / 8];
                        // A flip mirrors the position within the 8x8 tile, so x 2 reads column 5.
                        int pixel = Pixel(e.tile, e.flipH ? 7 - x % 8 : x % 8, e.flipV ? 7 - y % 8 : y % 8);
                        // A map entry's palette is used as it is: colour palette × 16 + pixel.
                        Assert.Equal(Argb(e.palette * 16 + pixel), shown.GetPixel(x, y).ToArgb());
                    }
            }
        }

        [Theory]
        [InlineData("AUTO", true)]
        [InlineData("TILED", true)]
        [InlineData("LINEAR", false)]
        public void CellsAreDrawnAroundTheCentreOfTheirPanelsFromTilesReadAsTheModeSays(string mode, bool tiled)
        {
            // Three cells in two columns of 32-pixel panels, drawn with palette 1 and up.
            var oams = new (int cell, int shape, int size, int width, int height, int x, int y, int tile, int palette, bool flipH, bool flipV)[]
            {
                (0, 1, 0, 16, 8, -8, -4, 0, 0, false, false),
                (1, 1, 0, 16, 8, -16, -8, 2, 1, true, true),
                (1, 0, 0, 8, 8, 0, 0, 1, 0, true, false),
                (1, 0, 0, 8, 8, 0, -8, 3, 1, false, true),
                (2, 1, 0, 16, 8, -8, -4, 0, 0, false, false),
            };
            // Each OAM becomes three words; masking keeps negatives in their fields, so x -16 goes
            // in as 0x1F0.
            ushort[][] cells = Enumerable.Range(0, 3).Select(c => oams.Where(o => o.cell == c).SelectMany(o => new[]
            {
                (ushort)(o.y & 0xFF | o.shape << 14),
                (ushort)(o.x & 0x1FF | (o.flipH ? 0x1000 : 0) | (o.flipV ? 0x2000 : 0) | o.size << 14),
                (ushort)(o.tile | o.palette << 12),
            }).ToArray()).ToArray();
            string bank = Save("cells.NCER", File("RECN", Cebk(cells, null)));

            int[,] expected = new int[64, 64];
            foreach (var o in oams)
                for (int y = 0; y < o.height; y++)
                    for (int x = 0; x < o.width; x++)
                    {
                        int sx = o.flipH ? o.width - 1 - x : x, sy = o.flipV ? o.height - 1 - y : y;
                        int linear = o.tile * 64 + sy * o.width + sx;
                        // Tiled, each 8-pixel row of the object moves width / 8 tiles on; linear,
                        // the object's pixels follow one another from tile × 64 and are cut into
                        // 64-pixel tiles.
                        int pixel = tiled ? Pixel(o.tile + sy / 8 * (o.width / 8) + sx / 8, sx % 8, sy % 8) : Pixel(linear / 64, linear % 8, linear % 64 / 8);
                        // Cells sit in 32-pixel panels, two a row, with their origin at the panel
                        // centre, and palette index 1 from the arguments moves every OAM's palette
                        // up by one; pixels no OAM covers stay 0.
                        expected[o.cell % 2 * 32 + 16 + o.x + x, o.cell / 2 * 32 + 16 + o.y + y] = Argb((1 + o.palette) * 16 + pixel);
                    }

            // Palette index 1, two columns and 32-pixel panels, so three cells fill two rows:
            // 64x64.
            using (Form window = Program.CreateWindow(new[] { bank, Tiles(), Palette(), "1", mode, "2", "32" }))
            {
                Bitmap shown = Shown(window);
                Assert.Equal(new Size(64, 64), shown.Size);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                        Assert.Equal(expected[x, y], shown.GetPixel(x, y).ToArgb());
            }
        }

        [Fact]
        public void APanelBuiltWithoutColumnsLaysItsCellsOutInEight()
        {
            NCER ncer = new NCER(Reader(File("RECN", Cebk(new[] { new ushort[] { 0, 0, 0 }, new ushort[] { 0, 0, 0 } }, null))));
            // Columns are left out here, so eight are used.
            NCERPanel panel = new NCERPanel(ncer, new NCGR(Reader(System.IO.File.ReadAllBytes(Tiles()))), new NCLR(Reader(System.IO.File.ReadAllBytes(Palette()))), 16, 0, ImageMode.AUTO);
            using (Form window = new Form())
            {
                window.Controls.Add(panel);
                // The bitmap is made when the panel gets a parent, so it is read after Add; eight
                // 16-pixel columns give width 128 even with two cells.
                Assert.Equal(new Size(8 * 16, 16), panel.Image.Size);
            }
        }

        [Fact]
        public void AFileOfTheWrongKindEndsInTheLibrarysMessage()
        {
            string palette = Palette();
            // A palette is given as the tiles, and CreateWindow passes the exception on; only Main
            // turns it into a console message.
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => Program.CreateWindow(new[] { Save("map.NSCR", Nscr(8, 8, 0)), palette, palette }));
            Assert.Equal("Required Magic Header 'RGCN' not found. ('RLCN')", e.Message);
        }
    }
}
