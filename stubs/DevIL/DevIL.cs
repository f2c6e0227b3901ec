// Stand-in for the DevIL .NET wrapper: only the member that CBmp calls, handing the decoding on to
// Debian's DevIL library (libdevil1c2, libIL.so.1).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DevIL
{
    public static class DevIL
    {
        private const string Lib = "libIL.so.1";
        private const int IL_ORIGIN_SET = 0x0600;
        private const int IL_ORIGIN_UPPER_LEFT = 0x0602;
        private const int IL_IMAGE_WIDTH = 0x0DE4;
        private const int IL_IMAGE_HEIGHT = 0x0DE5;
        private const int IL_BGRA = 0x80E1;
        private const int IL_UNSIGNED_BYTE = 0x1401;

        [DllImport(Lib)] private static extern void ilInit();
        [DllImport(Lib)] private static extern void ilGenImages(int num, out uint images);
        [DllImport(Lib)] private static extern void ilBindImage(uint image);
        [DllImport(Lib)] private static extern void ilDeleteImages(int num, ref uint images);
        [DllImport(Lib)] private static extern byte ilEnable(int mode);
        [DllImport(Lib)] private static extern byte ilOriginFunc(int mode);
        [DllImport(Lib)] private static extern byte ilLoadImage(string fileName);
        [DllImport(Lib)] private static extern int ilGetInteger(int mode);
        [DllImport(Lib)] private static extern uint ilCopyPixels(uint xOff, uint yOff, uint zOff, uint width, uint height, uint depth, int format, int type, IntPtr data);

        /// <summary>
        /// Loads the file as a 32bpp ARGB bitmap with the upper-left origin; throws when DevIL
        /// cannot read it.
        /// </summary>
        public static Bitmap LoadBitmap(string fname)
        {
            ilInit();
            ilEnable(IL_ORIGIN_SET);
            ilOriginFunc(IL_ORIGIN_UPPER_LEFT);
            ilGenImages(1, out uint image);
            ilBindImage(image);
            try
            {
                if (ilLoadImage(fname) == 0)
                {
                    throw new ArgumentException("DevIL cannot load " + fname);
                }

                int w = ilGetInteger(IL_IMAGE_WIDTH);
                int h = ilGetInteger(IL_IMAGE_HEIGHT);
                var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                ilCopyPixels(0, 0, 0, (uint)w, (uint)h, 1, IL_BGRA, IL_UNSIGNED_BYTE, data.Scan0);
                bmp.UnlockBits(data);
                return bmp;
            }
            finally
            {
                ilDeleteImages(1, ref image);
            }
        }
    }
}
