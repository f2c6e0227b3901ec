/*
 * Command-line tool that parses a hex colour into one mask with transparence 1, lets CBmp tint the
 * source with it, writes the result as PNG and prints its size. Exit code 2 means a wrong argument
 * count, 1 an inactive bitmap, 0 success.
 */
using System;
using System.Drawing.Imaging;
using System.Globalization;
using LMUtilRes11;

namespace Example
{
    internal static class Program
    {
        // Example SRC MASK RRGGBB OUT: tints the gray SRC with one mask of colour RRGGBB.
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example SRC MASK RRGGBB OUT");
                return 2;
            }

            // Each channel is shifted, then masked to 0–255: FF8000 gives r 255, g 128, b 0.
            int rgb = int.Parse(args[2], NumberStyles.HexNumber);
            var mask = new CMask
            {
                filename = args[1],
                maskcolor = new CMaskColor { r = rgb >> 16 & 255, g = rgb >> 8 & 255, b = rgb & 255, transparence = 1 }
            };
            var bmp = new CBmp();
            bmp.ApplyMaskColor(0, 0, new[] { mask }, args[0]);
            bmp.Export(args[3], ImageFormat.Png);
            Console.WriteLine(bmp.Width + "x" + bmp.Height);
            return bmp.Active() ? 0 : 1;
        }
    }
}
