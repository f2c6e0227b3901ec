/*
 * xUnit tests that pin down what CBmp does: loading images from files, drawing, exporting, locking
 * pixels, resizing and the mask tinting of ApplyMaskColor. Each test writes its fixture images
 * into a temporary folder of its own and reads results back pixel by pixel. Helpers save small
 * images of listed colours, build solid CBmp objects through their own Graphics and compare
 * colours with a tolerance for partly transparent pixels. Mask tests give each expected value as a
 * worked blend of gray levels and mask coverage.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using LMUtilRes11;
using Xunit;

namespace LMUtilRes11.Tests
{
    public class CBmpTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh uniquely named
        /// folder and tests never share files.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "cbmp-" + Guid.NewGuid().ToString("N"));

        public CBmpTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // The recursive delete removes every fixture the test wrote.
            Directory.Delete(m_dir, true);
        }

        // Writes a w by h image of the given colours, row by row, and returns its path.
        private string Save(string name, ImageFormat format, int w, params Color[] pixels)
        {
            // Height is pixels.Length / w, so the colours fill whole rows: six colours with w 3
            // make a 3x2 image.
            var bmp = new Bitmap(w, pixels.Length / w, PixelFormat.Format24bppRgb);
            for (int i = 0; i < pixels.Length; i++)
            {
                bmp.SetPixel(i % w, i / w, pixels[i]);
            }

            string path = Path.Combine(m_dir, name);
            bmp.Save(path, format);
            bmp.Dispose();
            return path;
        }

        /// <summary>
        /// Writes the bytes unchanged, for fixtures built by hand rather than by Bitmap.Save.
        /// </summary>
        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(m_dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Reads from the bitmap that GetCopyBitmap returns and disposes it after the single read.
        /// </summary>
        private static Color Pixel(CBmp bmp, int x, int y)
        {
            using (var copy = bmp.GetCopyBitmap())
            {
                return copy.GetPixel(x, y);
            }
        }

        /// <summary>
        /// The using block disposes the Graphics before the filled bitmap is returned.
        /// </summary>
        private static CBmp Solid(int w, int h, Color color)
        {
            var bmp = new CBmp(w, h, PixelFormat.Format32bppArgb);
            using (var g = bmp.GetGraphics())
            {
                g.Clear(color);
            }

            return bmp;
        }

        private static CMask Mask(string filename, int r, int g, int b, double transparence = 1)
        {
            return new CMask { filename = filename, maskcolor = new CMaskColor { r = r, g = g, b = b, transparence = transparence } };
        }

        /// <summary>
        /// Alpha must always match exactly; channels of an opaque colour must match exactly too.
        /// </summary>
        private static void AssertArgb(int a, int r, int g, int b, Color c)
        {
            Assert.Equal(a, c.A);
            // libgdiplus keeps 32bpp ARGB premultiplied, so a partly transparent colour may be off by one.
            int slack = a == 255 ? 0 : 1;
            Assert.InRange(c.R, r - slack, r + slack);
            Assert.InRange(c.G, g - slack, g + slack);
            Assert.InRange(c.B, b - slack, b + slack);
        }

        [Fact]
        public void LoadsThroughSystemDrawingKeepingPixelFormat()
        {
            // Six colours with w 3 give 3x2; PNG keeps the 24bpp the helper wrote, and pixel (1,0)
            // is the second colour, red.
            var png = new CBmp(Save("a.png", ImageFormat.Png, 3, Color.Black, Color.Red, Color.Black, Color.White, Color.White, Color.White));
            Assert.True(png.Active());
            Assert.Equal(3, png.Width);
            Assert.Equal(2, png.Height);
            Assert.Equal(24, png.GetBPP());
            Assert.Equal(Color.Red.ToArgb(), Pixel(png, 1, 0).ToArgb());
            // A GIF is expected back as 8 bpp, indexed, not the 24bpp it was drawn in.
            Assert.Equal(8, new CBmp(Save("a.gif", ImageFormat.Gif, 1, Color.Red, Color.Blue)).GetBPP());
            // Only the width is checked, which holds for lossy JPEG as well.
            foreach (var format in new[] { ImageFormat.Jpeg, ImageFormat.Bmp, ImageFormat.Tiff })
            {
                Assert.Equal(2, new CBmp(Save("b." + format, format, 2, Color.Red, Color.Blue)).Width);
            }

            // An empty name, a missing file and a file whose bytes are no image must each leave
            // the CBmp inactive with width 0 rather than throw.
            foreach (var name in new[] { "", Path.Combine(m_dir, "missing.png"), Write("text.png", new byte[] { 104, 105, 10 }) })
            {
                var bmp = new CBmp(name);
                Assert.False(bmp.Active());
                Assert.Equal(0, bmp.Width);
            }
        }

        [Fact]
        public void LoadsPpmAndTgaThroughDevil()
        {
            // The expected pixels of this hand-made file are red then blue, left to right.
            var ppm = new CBmp(Write("a.ppm", new byte[] { 80, 54, 10, 50, 32, 49, 10, 50, 53, 53, 10, 255, 0, 0, 0, 0, 255 }));
            Assert.True(ppm.Active());
            Assert.Equal(2, ppm.Width);
            Assert.Equal(1, ppm.Height);
            Assert.Equal(Color.Red.ToArgb(), Pixel(ppm, 0, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Pixel(ppm, 1, 0).ToArgb());
            // A 1x2 uncompressed 24-bit TGA, rows stored bottom first: blue at the bottom, green on top.
            var tga = new CBmp(Write("a.tga", new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 2, 0, 24, 0, 255, 0, 0, 0, 255, 0 }));
            Assert.Equal(2, tga.Height);
            // Row 0 must be the top row, lime, so the bottom-first rows are turned around on load.
            Assert.Equal(Color.Lime.ToArgb(), Pixel(tga, 0, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Pixel(tga, 0, 1).ToArgb());
        }

        [Fact]
        public void MakesPaintsCopiesAndReleases()
        {
            var bmp = Solid(2, 2, Color.Blue);
            Assert.Equal(Color.Blue.ToArgb(), Pixel(bmp, 1, 1).ToArgb());
            var source = new Bitmap(3, 1);
            source.SetPixel(2, 0, Color.Red);
            // The source is disposed before the pixel is read, so FromBitmap must keep pixels that
            // outlive it; the size follows the source, 3 wide.
            bmp.FromBitmap(source);
            source.Dispose();
            Assert.Equal(3, bmp.Width);
            Assert.Equal(Color.Red.ToArgb(), Pixel(bmp, 2, 0).ToArgb());
            // After Clear the CBmp reports inactive and GetGraphics gives null rather than a
            // Graphics.
            bmp.Clear();
            Assert.False(bmp.Active());
            Assert.Null(bmp.GetGraphics());
        }

        [Fact]
        public void ExportsInItsOwnFormatOrPng()
        {
            var bmp = Solid(2, 2, Color.Red);
            // Each format is paired with the first two bytes the written file must start with;
            // MemoryBmp expects the same bytes as Png, so it is written as PNG.
            var cases = new[]
            {
                Tuple.Create(ImageFormat.Bmp, "42-4D"), Tuple.Create(ImageFormat.Jpeg, "FF-D8"),
                Tuple.Create(ImageFormat.Gif, "47-49"), Tuple.Create(ImageFormat.Tiff, "49-49"),
                Tuple.Create(ImageFormat.Png, "89-50"), Tuple.Create(ImageFormat.MemoryBmp, "89-50")
            };
            foreach (var c in cases)
            {
                string path = Path.Combine(m_dir, "out." + c.Item1);
                bmp.Export(path, c.Item1);
                Assert.Equal(c.Item2, BitConverter.ToString(File.ReadAllBytes(path), 0, 2));
            }

            string none = Path.Combine(m_dir, "none.png");
            // Export on an empty CBmp must not create a file.
            new CBmp().Export(none, ImageFormat.Png);
            Assert.False(File.Exists(none));
        }

        [Fact]
        public void DrawsAtPlaceSizeAndBestFit()
        {
            var canvas = new Bitmap(100, 100);
            using (var g = Graphics.FromImage(canvas))
            {
                g.Clear(Color.White);
                // Nearest neighbour keeps scaled edges sharp, so the pixels checked below hold
                // pure colours.
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                Solid(2, 2, Color.Blue).Draw(g, 0, 0);
                // A 1x1 lime stretched to 10x10 at (90,90) covers pixel (95,95).
                Solid(1, 1, Color.Lime).Draw(g, 90, 90, 10, 10);
                // 200x100 into 100x100 at (0,10) is halved to 100x50 and centred 25 down, so red
                // spans y 35 to 84: rows 30 and 90 stay white, 40 and 80 turn red.
                Solid(200, 100, Color.Red).DrawBestFit(g, 0, 10, 100, 100);
            }

            Assert.Equal(Color.Blue.ToArgb(), canvas.GetPixel(1, 1).ToArgb());
            Assert.Equal(Color.White.ToArgb(), canvas.GetPixel(50, 30).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), canvas.GetPixel(50, 40).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), canvas.GetPixel(50, 80).ToArgb());
            Assert.Equal(Color.White.ToArgb(), canvas.GetPixel(50, 90).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), canvas.GetPixel(95, 95).ToArgb());
        }

        [Fact]
        public void BestFitRectKeepsAspectRatioCentred()
        {
            var rect = new Rectangle();
            // Scale 100 / 200 = 0.5 gives 100x50, centred with y = (100 - 50) / 2 = 25.
            Solid(200, 100, Color.Red).GetBmpBestFitRect(100, 100, ref rect);
            Assert.Equal(new Rectangle(0, 25, 100, 50), rect);
            // The portrait case mirrors it: 50x100 centred with x = 25.
            Solid(100, 200, Color.Red).GetBmpBestFitRect(100, 100, ref rect);
            Assert.Equal(new Rectangle(25, 0, 50, 100), rect);
            // 200x100 at scale 0.5 fills 100x50 exactly, so there is no offset.
            Solid(200, 100, Color.Red).GetBmpBestFitRect(100, 50, ref rect);
            Assert.Equal(new Rectangle(0, 0, 100, 50), rect);
            // A width of 0 is expected to give a rectangle 0 wide that keeps the full height 50.
            Solid(200, 100, Color.Red).GetBmpBestFitRect(0, 50, ref rect);
            Assert.Equal(new Rectangle(0, 0, 0, 50), rect);
        }

        [Fact]
        public void MosaicCoversTheArea()
        {
            // A 4x4 tile over 10x10 needs tiles at 0, 4 and 8 per axis; at offset -2 they start
            // off the canvas at -2, 2 and 6, and all 100 pixels must still be red.
            var tile = Solid(4, 4, Color.Red);
            foreach (int offset in new[] { 0, -2 })
            {
                var canvas = new Bitmap(10, 10);
                using (var g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.White);
                    Assert.True(tile.DrawMosaic(g, offset, offset, 10, 10));
                }

                for (int i = 0; i < 100; i++)
                {
                    Assert.Equal(Color.Red.ToArgb(), canvas.GetPixel(i % 10, i / 10).ToArgb());
                }
            }

            using (var g = Graphics.FromImage(new Bitmap(1, 1)))
            {
                // An empty CBmp draws nothing and returns false.
                Assert.False(new CBmp().DrawMosaic(g, 0, 0, 10, 10));
            }
        }

        [Fact]
        public void ResizesIndexedImagesInto32bpp()
        {
            var gif = new CBmp(Save("r.gif", ImageFormat.Gif, 2, Color.Red, Color.Red, Color.Red, Color.Red));
            // The colour is read back from the GIF first, since its palette may not hold exact
            // red; the resized pixel must equal that colour.
            Color red = Pixel(gif, 0, 0);
            // 2x2 to 6x4 stretches unevenly, and the indexed 8 bpp image must come back as 32 bpp.
            gif.BitmapResize(6, 4);
            Assert.Equal(6, gif.Width);
            Assert.Equal(4, gif.Height);
            Assert.Equal(32, gif.GetBPP());
            Assert.Equal(red.ToArgb(), Pixel(gif, 3, 2).ToArgb());
        }

        [Fact]
        public void MakesAColourTransparent()
        {
            var bmp = Solid(2, 1, Color.Blue);
            using (var g = bmp.GetGraphics())
            {
                g.FillRectangle(Brushes.Red, 0, 0, 1, 1);
            }

            // Only the pixel equal to red loses its alpha; the blue one keeps alpha 255.
            bmp.SetTransparentColorEnable(Color.Red);
            Assert.Equal(0, Pixel(bmp, 0, 0).A);
            Assert.Equal(Color.Blue.ToArgb(), Pixel(bmp, 1, 0).ToArgb());
        }

        [Fact]
        public void TradesGdiHandles()
        {
            var bmp = new CBmp();
            // GetHBitmap gives a GDI handle whose pixels FromHBitmap reads in; a zero handle
            // leaves the CBmp inactive.
            bmp.FromHBitmap(Solid(3, 2, Color.Blue).GetHBitmap());
            Assert.Equal(3, bmp.Width);
            Assert.Equal(Color.Blue.ToArgb(), Pixel(bmp, 2, 1).ToArgb());
            bmp.FromHBitmap(IntPtr.Zero);
            Assert.False(bmp.Active());
        }

        [Fact]
        public void NestedLocksShareOnePixelBuffer()
        {
            var bmp = Solid(3, 2, Color.Black);
            // A nested Lock returns the first buffer in its 32bpp layout though 24bpp was asked
            // for: stride 12 is 3 pixels × 4 bytes.
            IntPtr outer = bmp.Lock(PixelFormat.Format32bppArgb);
            Assert.Equal(outer, bmp.Lock(PixelFormat.Format24bppRgb));
            Assert.Equal(outer, bmp.Scan0);
            Assert.Equal(12, bmp.Stride);
            // Offset 12 + 2 × 4 + 2 = 22 is row 1, pixel 2, byte 2 in B, G, R, A order, the red
            // byte, so the opaque black pixel (2,1) turns red.
            Marshal.WriteByte(bmp.Scan0, bmp.Stride + 2 * 4 + 2, 255);
            // The first Unlock only ends the inner lock: Scan0 stays the same until the second,
            // matching Unlock, after which the write is in the image.
            bmp.Unlock();
            Assert.Equal(outer, bmp.Scan0);
            bmp.Unlock();
            Assert.Equal(32, bmp.GetBPP());
            Assert.Equal(Color.Red.ToArgb(), Pixel(bmp, 2, 1).ToArgb());
        }

        [Fact]
        public void TintsAGraySourceWithMasks()
        {
            var gray = Color.FromArgb(64, 64, 64);
            // Source row black, white, gray 64 under one white mask of the same 3x1 size, tinted
            // red.
            string src = Save("gray.png", ImageFormat.Png, 3, Color.Black, Color.White, gray);
            var bmp = new CBmp();
            bmp.ApplyMaskColor(0, 0, new[] { Mask(Save("m.png", ImageFormat.Png, 3, Color.White, Color.White, Color.White), 255, 0, 0) }, src);
            Assert.Equal(3, bmp.Width);
            Assert.Equal(32, bmp.GetBPP());
            // Black stays black and white stays white over the red mask.
            AssertArgb(255, 0, 0, 0, Pixel(bmp, 0, 0));
            AssertArgb(255, 255, 255, 255, Pixel(bmp, 1, 0));
            // 255 × 64/127 ≈ 129: gray 64 lays black at coverage 63/127 over the red and leaves
            // 64/127 of it.
            AssertArgb(255, 129, 0, 0, Pixel(bmp, 2, 0));
            // A mask of another size adds nothing: gray 64 stays black at coverage 1 - 64/127.
            bmp.ApplyMaskColor(0, 0, new[] { Mask(Save("m2.png", ImageFormat.Png, 2, Color.White, Color.White), 255, 0, 0) }, src);
            // Alpha 255 × 63/127 ≈ 126.
            AssertArgb(126, 0, 0, 0, Pixel(bmp, 2, 0));
        }

        [Fact]
        public void ValueSourceAndValueMasks()
        {
            var bmp = new CBmp();
            // Value: names need no file; with width and height 0 the result is 100x100.
            bmp.ApplyMaskColor(0, 0, new[] { Mask("Value:255", 255, 0, 0) }, "Value:64");
            Assert.Equal(100, bmp.Width);
            Assert.Equal(100, bmp.Height);
            // The same 129 as with files: a Value:64 source over a Value:255 red mask.
            AssertArgb(255, 129, 0, 0, Pixel(bmp, 99, 99));
            // Width 5 with height 0 gives 5x100, so each side falls back to 100 on its own when 0.
            bmp.ApplyMaskColor(5, 0, new[] { Mask("Value:255", 0, 0, 255, 0.5) }, "Value:255");
            Assert.Equal(5, bmp.Width);
            Assert.Equal(100, bmp.Height);
            // A Value:255 source is white and stays white over the half-transparent blue mask.
            AssertArgb(255, 255, 255, 255, Pixel(bmp, 0, 0));
        }

        [Fact]
        public void MasksCompositeInOrderAndCutOffNearTransparent()
        {
            // Gray 127 has no coverage of its own, so each Value:51 mask covers 0.2 with its colour.
            var bmp = new CBmp();
            bmp.ApplyMaskColor(1, 1, new[] { Mask("Value:51", 255, 0, 0), Mask("Value:51", 0, 0, 255) }, "Value:127");
            // The first mask lies over the second: alpha 0.2 + 0.2 × 0.8 = 0.36 ≈ 92, the first
            // colour gets 0.2/0.36 of 255 ≈ 142, the second 0.16/0.36 ≈ 113.
            AssertArgb(92, 142, 0, 113, Pixel(bmp, 0, 0));
            bmp.ApplyMaskColor(1, 1, new[] { Mask("Value:51", 0, 0, 255), Mask("Value:51", 255, 0, 0) }, "Value:127");
            // Swapping the masks swaps the shares: blue now 142, red 113.
            AssertArgb(92, 113, 0, 142, Pixel(bmp, 0, 0));
            bmp.ApplyMaskColor(1, 1, new[] { Mask("Value:3", 255, 0, 0) }, "Value:127");
            // Value:3 keeps alpha 3 while Value:2 gives alpha 0, so the cut-off lies between them.
            AssertArgb(3, 255, 0, 0, Pixel(bmp, 0, 0));
            bmp.ApplyMaskColor(1, 1, new[] { Mask("Value:2", 255, 0, 0) }, "Value:127");
            Assert.Equal(0, Pixel(bmp, 0, 0).A);
        }

        [Fact]
        public void JpgndSourceTakesAlphaFromTheMask()
        {
            // For a source named with _jpgnd its colours are kept, the black tint is not applied,
            // and alpha comes from the mask.
            string src = Save("a_jpgnd.png", ImageFormat.Png, 2, Color.Red, Color.Lime);
            var bmp = new CBmp();
            // The white mask pixel gives full alpha; the one with red 0 gives alpha 0 though its
            // green and blue are 255.
            bmp.ApplyMaskColor(0, 0, new[] { Mask(Save("alpha.png", ImageFormat.Png, 2, Color.White, Color.FromArgb(0, 255, 255)), 0, 0, 0) }, src);
            AssertArgb(255, 255, 0, 0, Pixel(bmp, 0, 0));
            Assert.Equal(0, Pixel(bmp, 1, 0).A);
            // A missing mask and a 1x1 mask of the wrong size both leave the source pixel opaque
            // lime, replacing the transparent result of the previous call.
            foreach (string mask in new[] { "missing.png", Save("small.png", ImageFormat.Png, 1, Color.Black) })
            {
                bmp.ApplyMaskColor(0, 0, new[] { Mask(mask, 0, 0, 0) }, src);
                Assert.Equal(Color.Lime.ToArgb(), Pixel(bmp, 1, 0).ToArgb());
            }
        }
    }
}
