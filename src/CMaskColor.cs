/*
 * A mask's tint: 0–255 red, green, blue plus a transparence factor.
 */
namespace LMUtilRes11
{
    public class CMaskColor
    {
        public int r;
        public int g;
        public int b;
        public double transparence;
    }
}
