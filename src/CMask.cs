/*
 * Per-mask data passed to CBmp.ApplyMaskColor, chiefly a file name and tint.
 */
using System;

namespace LMUtilRes11
{
    public class CMask
    {
        public string filename;
        public int ValueMask;
        public CBmp bitmapmask;
        public IntPtr bits;
        public CMaskColor maskcolor;
    }
}
