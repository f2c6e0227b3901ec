/*
 * Wraps one GDI+ bitmap, loads it from files (GDI+ first, DevIL as fallback), handles or bitmaps,
 * and draws, resizes, tiles and exports it. Raw pixel work goes through Lock/Unlock, which share a
 * nesting counter with Clear; Scan0 and Stride describe the memory of the current lock.
 * ApplyMaskColor builds a 32bpp ARGB image from a source and a list of CMask entries. For one mask
 * and a source name containing "jpgnd", it copies the source's colour and takes alpha from the
 * mask's red byte. Otherwise it blends coloured mask layers over a gray base pixel by pixel
 * through CombinedPixel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.CompilerServices;

namespace LMUtilRes11
{
    public partial class CBmp
    {
        /// <summary>
        /// The wrapped image, owned by this object; null means inactive, and Clear or a reload
        /// disposes it.
        /// </summary>
        private Bitmap m_bmp;
        /// <summary>
        /// Lock depth stored as a negative count: 0 is unlocked, -1 is one Lock, -2 is a nested
        /// Lock.
        /// </summary>
        private int m_datalock;
        /// <summary>
        /// Result of the outermost LockBits; Scan0 and Stride read it, so it is only meaningful
        /// while locked.
        /// </summary>
        private BitmapData m_bmdata;


        public CBmp()
        {

            m_bmp = null;
            m_datalock = 0;
            m_bmdata = null;
        }

        public CBmp(int w, int h, PixelFormat pf)
        {

            m_bmp = null;
            m_datalock = 0;
            m_bmdata = null;
            // Clear is a no-op here because nothing has been created yet.
            Clear();
            m_bmp = new Bitmap(w, h, pf);
        }

        public Graphics GetGraphics()
        {
            if (!Active())
                return null;
            // Each call makes a new Graphics object, which the caller must dispose.
            return Graphics.FromImage(m_bmp);
        }

        public Bitmap GetCopyBitmap()
        {
            // The copy is a separate Bitmap, so it stays valid after this object is cleared;
            // ApplyMaskColorOri and RebuildPNGfromJPGND rely on this.
            return new Bitmap(m_bmp);
        }

        public CBmp(string fname)
        {
            m_bmp = null;
            m_datalock = 0;
            m_bmdata = null;
            // An empty name or a missing file leaves the object inactive without trying either
            // loader.
            if (!(fname == @"") && File.Exists(fname))
            {
                try
                {
                    LoadViaMicrosoft(fname);
                }
                catch (FileNotFoundException ex)
                {
                    // The file vanished between the Exists check and the open, so no fallback is
                    // tried.
                    Clear();
                    return;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Any other failure from the GDI+ path, such as a format GDI+ cannot
                        // decode, retries with DevIL; if that also fails the object ends inactive.
                        LoadViaDevil(fname);
                    }
                    catch (Exception exDevil)
                    {
                        Clear();
                        return;
                    }
                }
            }
        }

        private void LoadViaDevil(string fname)
        {
            m_bmp = DevIL.DevIL.LoadBitmap(fname);
        }

        private void LoadViaMicrosoft(string fname)
        {
            // The whole file is read into memory so the file handle is closed once loading ends.
            // The memory stream stays open, as GDI+ reads from it for the bitmap's lifetime.
            using (var fs = new FileStream(fname, FileMode.Open, FileAccess.Read))
            {
                // A file longer than int.MaxValue throws OverflowException here, which the
                // constructor catches and routes to the DevIL fallback.
                int bytes = checked((int)fs.Length);
                // The buffer is one byte longer than the file; the extra byte stays zero.
                var tmp = new byte[checked(bytes + 1)];
                fs.Read(tmp, 0, bytes);
                var ms = new MemoryStream(tmp);
                m_bmp = (Bitmap)Image.FromStream(ms);
            }
        }

        public void Export(string fname, ImageFormat format)
        {
            if (!Active())
                return;
            // FileMode.Create truncates an existing file; nothing is created when the object is
            // inactive.
            var fs = new FileStream(fname, FileMode.Create, FileAccess.Write);
            try
            {
                // Formats are compared by object identity, not by Guid. Any format outside this
                // list, Png included, goes to the PNG branch.
                if (ReferenceEquals(format, ImageFormat.Bmp) | ReferenceEquals(format, ImageFormat.Emf)
                                                             | ReferenceEquals(format, ImageFormat.Exif) | ReferenceEquals(format, ImageFormat.Gif)
                                                             | ReferenceEquals(format, ImageFormat.Icon) |
                                                             ReferenceEquals(format, ImageFormat.Jpeg) | ReferenceEquals(format, ImageFormat.Tiff)
                                                             | ReferenceEquals(format, ImageFormat.Wmf))
                {
                    m_bmp.Save(fs, format);
                }
                else
                {
                    m_bmp.Save(fs, ImageFormat.Png);
                }

                fs.Flush();
            }
            finally
            {
                // The stream is closed even when Save throws.
                fs.Close();
                fs.Dispose();
                fs = null;
            }
        }

        public void FromHBitmap(IntPtr hbitmap)
        {
            Clear();
            try
            {
                // The handle is only read here and is not freed, so the caller keeps ownership of
                // it. A failed conversion leaves the object inactive.
                m_bmp = Image.FromHbitmap(hbitmap);
            }
            catch (Exception ex)
            {
                m_bmp = null;
            }
        }

        public void FromBitmap(Bitmap bm)
        {
            Clear();
            // Copies the bitmap, so the caller still owns bm and may dispose it.
            m_bmp = new Bitmap(bm);
        }

        public void Clear()
        {
            // The bits are released before Dispose; any nesting depth is dropped at once and the
            // counter goes back to 0.
            if (m_datalock != 0)
            {
                m_bmp.UnlockBits(m_bmdata);
            }

            m_datalock = 0;
            if (m_bmp != null)
            {
                m_bmp.Dispose();
                m_bmp = null;
            }

            m_bmp = null;
        }

        public bool Active()
        {
            bool result;
            if (m_bmp is null)
            {
                result = false;
            }
            else
            {
                result = true;
            }

            return result;
        }

        public int Width
        {
            get
            {
                int result;
                // An inactive object reports a size of 0, which ApplyMaskColorOri uses to detect
                // sources and masks that failed to load.
                if (!Active())
                {
                    result = 0;
                }
                else
                {
                    result = m_bmp.Width;
                }

                return result;
            }
        }

        public int Height
        {
            get
            {
                int result;
                if (!Active())
                {
                    result = 0;
                }
                else
                {
                    result = m_bmp.Height;
                }

                return result;
            }
        }

        public IntPtr Scan0
        {
            get
            {
                if (!Active())
                    return default;
                // Valid only between Lock and the matching final Unlock.
                return m_bmdata.Scan0;
            }
        }

        public int Stride
        {
            get
            {
                if (!Active())
                    return 0;
                // Bytes per row, padded to a multiple of 4. For example, a 5-pixel-wide 24bpp lock
                // needs 15 bytes but has a stride of 16, so row offsets must use Stride, not width
                // times 3.
                return m_bmdata.Stride;
            }
        }

        public void Draw(Graphics gc, int x, int y)
        {
            if (Active())
            {
                gc.DrawImage(m_bmp, x, y);
            }
        }

        public void Draw(Graphics gc, int x, int y, int w, int h)
        {
            if (Active())
            {
                // Exceptions from scaled drawing are swallowed, so a failed draw leaves the target
                // unchanged.
                try
                {
                    gc.DrawImage(m_bmp, x, y, w, h);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Gives the largest rectangle with the image's aspect ratio that fits centred in
        /// nDestWidth by nDestHeight. A zero size, equal ratios or an inactive image return the
        /// full destination. The products are int multiplications inside checked, so an overflow
        /// throws OverflowException.
        /// </summary>
        public void GetBmpBestFitRect(int nDestWidth, int nDestHeight, ref Rectangle rect)
        {
            rect.X = 0;
            rect.Y = 0;
            rect.Width = nDestWidth;
            rect.Height = nDestHeight;
            if (Active())
            {
                int nSrcWidth = m_bmp.Width;
                int nSrcHeight = m_bmp.Height;
                if (!(nSrcWidth == 0 | nSrcHeight == 0 | nDestWidth == 0 | nDestHeight == 0)
                    && nDestWidth / (double)nSrcWidth != nDestHeight / (double)nSrcHeight)
                {
                    // Destination relatively wider than the image, so height is kept and width
                    // shrinks. Example: dest 100x100, image 50x100 gives width
                    // floor(100*50/100+0.5)=50 and X=25.
                    if (nDestWidth / (double)nSrcWidth > nDestHeight / (double)nSrcHeight)
                    {
                        rect.Width = checked((int)Math.Floor((double)(nDestHeight * nSrcWidth) / nSrcHeight + 0.5));
                        rect.X = checked((int)Math.Floor((double)(nDestWidth - rect.Width) / 2));
                    }
                    else
                    {
                        // Destination relatively taller, so width is kept. Example: dest 200x100,
                        // image 400x100 gives ratios 0.5 and 1, height floor(200*100/400+0.5)=50
                        // and Y=25, i.e. rectangle (0,25,200,50).
                        rect.Height = checked((int)Math.Floor((double)(nDestWidth * nSrcHeight) / nSrcWidth + 0.5));
                        rect.Y = checked((int)Math.Floor((double)(nDestHeight - rect.Height) / 2));
                    }
                }
            }
        }

        public void DrawBestFit(Graphics gc, int x, int y, int w, int h)
        {
            var r = new Rectangle();
            if (Active())
            {
                GetBmpBestFitRect(w, h, ref r);
                checked
                {
                    // The fit rectangle is relative to the destination box, so it is shifted by x
                    // and y.
                    gc.DrawImage(m_bmp, x + r.X, y + r.Y, r.Width, r.Height);
                }
            }
        }

        public void BitmapResize(int newW, int newH)
        {
            if (!Active())
                return;
            PixelFormat pf;
            Bitmap bmp;
            Graphics g;
            pf = m_bmp.PixelFormat;
            // GDI+ cannot create a Graphics on an indexed-format bitmap, so these images are
            // resized into 32bpp ARGB instead.
            if (!((pf & PixelFormat.Indexed) == 0))
            {
                pf = PixelFormat.Format32bppArgb;
            }

            try
            {
                bmp = new Bitmap(newW, newH, pf);
                g = Graphics.FromImage(bmp);
            }
            catch (Exception ex)
            {
                try
                {
                    // Second attempt for formats that Bitmap or Graphics.FromImage reject; if this
                    // also fails the image is left unchanged.
                    bmp = new Bitmap(newW, newH, PixelFormat.Format32bppArgb);
                    g = Graphics.FromImage(bmp);
                }
                catch (Exception ex2)
                {
                    return;
                }
            }

            g.DrawImage(m_bmp, 0, 0, newW, newH);
            g.Dispose();
            // The new bitmap replaces the old one, which is disposed only after it has been drawn.
            m_bmp.Dispose();
            m_bmp = null;
            m_bmp = bmp;
        }

        public void SetTransparentColorEnable(Color colorref)
        {
            if (Active())
            {
                m_bmp.MakeTransparent(colorref);
            }
        }

        public IntPtr GetHBitmap()
        {
            // Transparent pixels are flattened onto white; the caller owns the returned GDI
            // handle.
            return m_bmp.GetHbitmap(Color.White);
        }

        public int GetBPP()
        {
            // Returns bits per pixel, e.g. 24 for Format24bppRgb and 32 for Format32bppArgb.
            return Bitmap.GetPixelFormatSize(m_bmp.PixelFormat);
        }

        /// <summary>
        /// Reentrant lock. Only the first call runs LockBits. Nested calls return the same Scan0
        /// and ignore pf, so the format of the first call wins. Writes through Scan0 are kept.
        /// </summary>
        public IntPtr Lock(PixelFormat pf)
        {
            // Returns IntPtr.Zero when the image is inactive or LockBits throws, so callers test
            // for zero before reading.
            IntPtr result = default;
            Rectangle r = default;
            if (!Active())
            {
                result = default;
            }
            else
            {
                m_datalock -= 1;
                if (m_datalock != -1)
                {
                    result = m_bmdata.Scan0;
                }
                else
                {
                    // The lock always covers the whole image from (0,0).
                    r.Width = m_bmp.Width;
                    r.Height = m_bmp.Height;
                    try
                    {
                        m_bmdata = m_bmp.LockBits(r, ImageLockMode.ReadWrite, pf);
                    }
                    catch (Exception ex)
                    {
                        return default;
                    }

                    result = m_bmdata.Scan0;
                }
            }

            return result;
        }

        public void Unlock()
        {
            if (Active())
            {
                m_datalock += 1;
                // Only the call that brings the counter back to 0 releases the bits, so each Lock
                // needs one Unlock.
                if (m_datalock == 0)
                {
                    m_bmp.UnlockBits(m_bmdata);
                    m_bmdata = null;
                }
            }
        }

        /// <summary>
        /// Lays colour 2 with opacity t2 over colour 1 with opacity t1 and returns the combined
        /// colour and opacity. Example: t1=0.5, t2=0.5 gives t3=0.75; with r1=100 and r2=200,
        /// r3=(200*0.5+100*0.5*0.5)/0.75=166.67, rounded to 167.
        /// </summary>
        private void CombinedPixel(int r1, int g1, int b1, double t1, int r2, int g2, int b2, double t2, ref int r3, ref int g3, ref int b3, ref double t3, double cliptrans)
        {
            t3 = 1d - (1d - t2) * (1d - t1);
            // Guards against input opacities above 1.
            if (t3 > 1d)
                t3 = 1d;
            // A result at or below cliptrans is forced to fully transparent black, which also
            // avoids dividing by a t3 near zero.
            if (t3 <= cliptrans)
            {
                r3 = 0;
                g3 = 0;
                b3 = 0;
                t3 = 0d;
                return;
            }

            // When r1 is 0 the dropped term is zero anyway, so this branch gives the same value as
            // the general formula.
            if (r1 == 0)
            {
                r3 = checked((int)Math.Round(r2 * t2 / t3));
            }
            else
            {
                r3 = checked((int)Math.Round((r2 * t2 + r1 * t1 * (1d - t2)) / t3));
            }

            if (g1 == 0)
            {
                g3 = checked((int)Math.Round(g2 * t2 / t3));
            }
            else
            {
                g3 = checked((int)Math.Round((g2 * t2 + g1 * t1 * (1d - t2)) / t3));
            }

            if (b1 == 0)
            {
                b3 = checked((int)Math.Round(b2 * t2 / t3));
            }
            else
            {
                b3 = checked((int)Math.Round((b2 * t2 + b1 * t1 * (1d - t2)) / t3));
            }

            // Colours can exceed 255 because the callers scale mask colours by up to 255/127; the
            // result is clamped to 0..255.
            if (r3 < 0)
            {
                r3 = 0;
            }

            if (r3 > 255)
            {
                r3 = 255;
            }

            if (g3 < 0)
            {
                g3 = 0;
            }

            if (g3 > 255)
            {
                g3 = 255;
            }

            if (b3 < 0)
            {
                b3 = 0;
            }

            if (b3 > 255)
            {
                b3 = 255;
            }
        }

        /// <summary>
        /// src is either an image path or "Value:N" for a constant gray N; masks follow the same
        /// rule through filename. The output size comes from the first loaded bitmap, source first,
        /// then masks. Each pixel's gray is turned into a black or white base, and every mask
        /// colour is composited onto it.
        /// </summary>
        public Bitmap ApplyMaskColorOri(int wdest, int hdest, CMask[] list, string src)
        {
            var pixel = (byte)0; // image
            int r1 = 0, g1 = 0, b1 = 0;
            int r2 = 0, g2 = 0, b2 = 0;
            int rtmp = 0, gtmp = 0, btmp = 0;
            int r3 = 0, g3 = 0, b3 = 0;
            double t1 = default, t2 = default, ttmp = default, t3 = 0d;
            double ratio;
            byte alpha;
            var result = default(Bitmap);
            int nmask = list.Count();
            var m1 = default(CMask); // mask 0
            var m2 = default(CMask); // mask 1
            var mn = default(CMask); // mask n>=2
            var rect = new Rectangle(0, 0, 0, 0);
            CBmp bmps = null;
            int index;
            var datas = default(IntPtr);
            var bmpDest = default(CBmp);
            int y = default;
            int x = default;
            var tempColor = default(CMaskColor);
            int val;
            // The first six characters are the "Value:" prefix, so "Value:128" gives gray 128; a
            // value above 255 throws OverflowException in the checked byte cast.
            if (src.IndexOf("Value:") < 0)
            {
                try
                {
                    bmps = new CBmp(src);
                }
                catch (Exception ex)
                {
                    return null;
                }

                rect.Width = bmps.Width;
                rect.Height = bmps.Height;
                // If the source failed to load this returns IntPtr.Zero, datas stays zero, and
                // every pixel uses the initial gray of 0.
                datas = bmps.Lock(PixelFormat.Format24bppRgb);
            }
            else
            {
                pixel = checked((byte)Conversions.ToInteger(src.Substring(6)));
            }

            int nmaskm1 = checked(nmask - 1);
            index = 0;
            while (index <= nmaskm1)
            {
                mn = list[index];
                if (index == 0)
                {
                    // m1 and m2 refer to the same objects as list[0] and list[1].
                    m1 = mn;
                }
                else if (index == 1)
                {
                    m2 = mn;
                }

                if (mn.filename.IndexOf("Value:") < 0)
                {
                    // Reset first so that a file mask that fails to load or has the wrong size
                    // contributes opacity 0 in the pixel loop.
                    mn.ValueMask = 0;
                    try
                    {
                        mn.bitmapmask = new CBmp(mn.filename);
                    }
                    catch (Exception ex)
                    {
                        return null;
                    }

                    if (!mn.bitmapmask.Active())
                    {
                        mn.bitmapmask = null;
                        mn.bits = default;
                    }
                    else
                    {
                        int wm = mn.bitmapmask.Width;
                        int hm = mn.bitmapmask.Height;
                        if (rect.Width == 0 & rect.Height == 0)
                        {
                            rect.Width = wm;
                            rect.Height = hm;
                        }

                        // A mask whose size differs from the established size is dropped, so its
                        // pixels are never read out of range.
                        if (!(rect.Width == wm) | !(rect.Height == hm))
                        {
                            mn.bitmapmask.Clear();
                            mn.bitmapmask = null;
                            mn.bits = default;
                        }
                        else
                        {
                            mn.bits = mn.bitmapmask.Lock(PixelFormat.Format24bppRgb);
                        }
                    }
                }
                else
                {
                    mn.bitmapmask = null;
                    mn.bits = default;
                    mn.ValueMask = Conversions.ToInteger(mn.filename.Substring(6));
                }

                checked
                {
                    index += 1;
                }
            }

            // Only when neither the source nor any mask gave a size do wdest and hdest matter,
            // with 0 meaning 100.
            if (rect.Width == 0 & rect.Height == 0)
            {
                if (wdest == 0)
                {
                    rect.Width = 100;
                }
                else
                {
                    rect.Width = wdest;
                }

                if (hdest == 0)
                {
                    rect.Height = 100;
                }
                else
                {
                    rect.Height = hdest;
                }
            }

            if (wdest == 0 & hdest == 0)
            {
                wdest = rect.Width;
                hdest = rect.Height;
            }

            int rw = rect.Width;
            int rh = rect.Height;
            try
            {
                bmpDest = new CBmp(rw, rh, PixelFormat.Format32bppArgb);
            }
            catch (Exception ex)
            {
                return null;
            }

            bmpDest.Lock(PixelFormat.Format32bppArgb);
            int rhm1 = checked(rh - 1);
            for (y = 0; y <= rhm1; y = checked(y + 1))
            {
                int rwm1 = checked(rw - 1);
                for (x = 0; x <= rwm1; x = checked(x + 1))
                {
                    if (datas != IntPtr.Zero)
                    {
                        // Reads the first byte of each 24bpp pixel, which is blue in GDI+ order,
                        // as the gray level.
                        pixel = Marshal.ReadByte(datas, checked(y * bmps.Stride + x * 3));
                    }

                    // Pure black and pure white are written as opaque gray without consulting any
                    // mask.
                    if (pixel == 0 | pixel == 255)
                    {
                        index = checked(y * bmpDest.Stride + x * 4);
                        Marshal.WriteByte(bmpDest.Scan0, index, pixel);
                        Marshal.WriteByte(bmpDest.Scan0, checked(index + 1), pixel);
                        Marshal.WriteByte(bmpDest.Scan0, checked(index + 2), pixel);
                        Marshal.WriteByte(bmpDest.Scan0, checked(index + 3), 255);
                    }
                    else
                    {
                        // ratio runs from 0 to about 2 across the gray range. Dark pixels get a
                        // black base whose opacity falls as gray rises, e.g. gray 64 gives t1 of
                        // about 0.496. Light pixels get a white base whose opacity rises, e.g.
                        // gray 191 gives about 0.504.
                        ratio = pixel / 127d;
                        if (pixel <= 127)
                        {
                            r1 = 0;
                            g1 = 0;
                            b1 = 0;
                            t1 = 1d - ratio;
                        }
                        else
                        {
                            r1 = 255;
                            g1 = 255;
                            b1 = 255;
                            t1 = checked(pixel - 127) / 127d;
                        }

                        index = 0;
                        while (index <= nmaskm1)
                        {
                            if (index == 0)
                            {
                                mn = m1;
                            }
                            else if (index == 1)
                            {
                                mn = m2;
                            }
                            else
                            {
                                mn = list[index];
                            }

                            tempColor = mn.maskcolor;
                            if (!(mn.bits == IntPtr.Zero))
                            {
                                val = Marshal.ReadByte(mn.bits, checked(y * mn.bitmapmask.Stride + x * 3));
                            }
                            else
                            {
                                val = mn.ValueMask;
                            }

                            // The mask value is scaled by the colour's transparence and becomes
                            // opacity t2 in 0..1. The mask colour is scaled by ratio, so with gray
                            // 191 a red of 200 becomes 301 before CombinedPixel clamps it.
                            val = checked((int)Math.Round(val * tempColor.transparence));
                            r2 = checked((int)Math.Round(tempColor.r * ratio));
                            g2 = checked((int)Math.Round(tempColor.g * ratio));
                            b2 = checked((int)Math.Round(tempColor.b * ratio));
                            t2 = val / 255d;
                            if (index == 0)
                            {
                                // The first mask starts the accumulation and uses a coarser
                                // clipping threshold than later masks.
                                CombinedPixel(r1, g1, b1, t1, r2, g2, b2, t2, ref r3, ref g3, ref b3, ref t3, 0.008d);
                            }
                            else
                            {
                                CombinedPixel(r1, g1, b1, t1, r2, g2, b2, t2, ref rtmp, ref gtmp, ref btmp, ref ttmp, 0.00005d);
                                // Each later mask is first combined with the base, then the
                                // accumulated result is laid over it, so earlier masks stay on
                                // top. r3..t3 are passed by value before the refs overwrite them,
                                // so the reuse is sound.
                                CombinedPixel(rtmp, gtmp, btmp, ttmp, r3, g3, b3, t3, ref r3, ref g3, ref b3, ref t3, 0.00005d);
                            }

                            checked
                            {
                                index += 1;
                            }
                        }

                        // With an empty mask list t3 is never assigned and stays 0, so every
                        // mid-gray pixel comes out as fully transparent white.
                        alpha = checked((byte)Math.Round(t3 * 255d));
                        index = checked(y * bmpDest.Stride + x * 4);
                        Marshal.WriteByte(bmpDest.Scan0, checked(index + 3), alpha);
                        // Fully transparent pixels get white colour bytes; otherwise the bytes
                        // follow the in-memory order blue, green, red, alpha.
                        if (alpha == 0)
                        {
                            Marshal.WriteByte(bmpDest.Scan0, index, 255);
                            Marshal.WriteByte(bmpDest.Scan0, checked(index + 1), 255);
                            Marshal.WriteByte(bmpDest.Scan0, checked(index + 2), 255);
                        }
                        else
                        {
                            checked
                            {
                                Marshal.WriteByte(bmpDest.Scan0, index, (byte)b3);

                                Marshal.WriteByte(bmpDest.Scan0, index + 1, (byte)g3);
                            }

                            checked
                            {
                                Marshal.WriteByte(bmpDest.Scan0, index + 2, (byte)r3);
                            }
                        }
                    }
                }
            }

            // Locks are released before Clear, and mask bitmaps and pointers are reset so the
            // CMask entries hold no disposed images.
            if (bmps != null)
            {
                bmps.Unlock();
                bmps.Clear();
            }

            bmpDest.Unlock();
            index = 0;
            while (index <= nmaskm1)
            {
                mn = list[index];
                if (mn.bitmapmask != null)
                {
                    mn.bitmapmask.Unlock();
                    mn.bitmapmask.Clear();
                    mn.bitmapmask = null;
                    mn.bits = default;
                }

                checked
                {
                    index += 1;
                }
            }

            // The copy is taken before bmpDest is cleared, because Clear disposes its bitmap.
            result = bmpDest.GetCopyBitmap();
            bmpDest.Clear();
            return result;
        }

        public Bitmap RebuildPNGfromJPGND(int wdest, int hdest, CMask[] list, string src)
        {
            Bitmap result;
            CBmp bmpSrc;
            CMask mask;
            Rectangle rect = default;
            // Needs exactly one mask and returns null otherwise; wdest and hdest are not used.
            if (list.Count() != 1)
            {
                return null;
            }

            bmpSrc = new CBmp(src);
            if (!bmpSrc.Active())
            {
                return null;
            }

            mask = list[0];
            mask.bitmapmask = new CBmp(mask.filename);

            if (!mask.bitmapmask.Active())
            {
                mask.bitmapmask = null;
                // Without a usable mask, the source's own bitmap is returned uncropped and without
                // alpha; bmpSrc is not cleared, so that bitmap stays alive for the caller.
                return bmpSrc.m_bmp;
            }

            rect.Width = bmpSrc.Width;
            rect.Height = bmpSrc.Height;
            int wm = mask.bitmapmask.Width;
            int hm = mask.bitmapmask.Height;
            // A mask that does not match the source size is ignored in the same way.
            if (!(rect.Width == wm) | !(rect.Height == hm))
            {
                mask.bitmapmask.Clear();
                mask.bitmapmask = null;
                return bmpSrc.m_bmp;
            }

            int width = rect.Width;
            int height = rect.Height;
            var bmpResult = new CBmp(width, height, PixelFormat.Format32bppArgb);
            bmpResult.Lock(PixelFormat.Format32bppArgb);
            bmpSrc.Lock(PixelFormat.Format24bppRgb);
            mask.bitmapmask.Lock(PixelFormat.Format24bppRgb);
            int hm1 = checked(height - 1);
            for (int i = 0; i <= hm1; i = checked(i + 1))
            {
                int wm1 = checked(width - 1);
                for (int j = 0; j <= wm1; j = checked(j + 1))
                {
                    var color = default(byte);
                    int k = checked(i * bmpSrc.Stride + j * 3);
                    int k2 = checked(i * mask.bitmapmask.Stride + j * 3);
                    int k3 = checked(i * bmpResult.Stride + j * 4);
                    // Blue, green and red are copied from the 24bpp source into the first three
                    // bytes of each 32bpp pixel.
                    color = Marshal.ReadByte(bmpSrc.Scan0, k);
                    Marshal.WriteByte(bmpResult.Scan0, k3, color);
                    color = Marshal.ReadByte(bmpSrc.Scan0, checked(k + 1));
                    Marshal.WriteByte(bmpResult.Scan0, checked(k3 + 1), color);
                    color = Marshal.ReadByte(bmpSrc.Scan0, checked(k + 2));
                    Marshal.WriteByte(bmpResult.Scan0, checked(k3 + 2), color);
                    // Byte +2 is the mask's red channel in GDI+ byte order, and it becomes the
                    // alpha.
                    color = Marshal.ReadByte(mask.bitmapmask.Scan0, checked(k2 + 2));
                    Marshal.WriteByte(bmpResult.Scan0, checked(k3 + 3), color);
                }
            }

            mask.bitmapmask.Unlock();
            mask.bitmapmask.Clear();
            mask.bitmapmask = null;
            bmpSrc.Unlock();
            bmpSrc.Clear();
            bmpSrc = null;
            bmpResult.Unlock();
            result = bmpResult.GetCopyBitmap();
            bmpResult.Clear();
            return result;
        }

        public void ApplyMaskColor(int w, int h, CMask[] list, string src)
        {
            Clear();
            // The "jpgnd" path is taken only with exactly one mask; a null result from either
            // builder leaves the object inactive.
            if (src.IndexOf("jpgnd") >= 0 & list.Count() == 1)
            {
                m_bmp = RebuildPNGfromJPGND(w, h, list, src);
                return;
            }

            m_bmp = ApplyMaskColorOri(w, h, list, src);
        }

        public bool DrawMosaic(Graphics gc, int offsetx, int offsety, int w, int h)
        {
            if (!Active())
            {
                return false;
            }

            // Walks a grid with the image's own size as step from the offset until the w by h area
            // is covered, and draws each tile that reaches into the area.
            int x, y, stepx = m_bmp.Width, stepy;
            // The do-while loops draw at least one row and one column even if w or h is 0 or
            // negative. Tiles are not clipped to w by h, so edges past the area are drawn unless
            // the Graphics clip cuts them.
            stepy = m_bmp.Height;
            x = checked(0 - stepx);
            do
            {
                x = checked(x + stepx);
                y = checked(-stepy);
                do
                {
                    y = checked(y + stepy);
                    // Skips tiles lying wholly left of or above the origin. Example: width 64, w
                    // 150, offsetx -20 gives x of 0, 64 and 128, drawn at -20, 44 and 108.
                    if (checked(offsetx + x + stepx > 0 && offsety + y + stepy > 0))
                    {
                        Draw(gc, checked(offsetx + x), checked(offsety + y));
                    }
                }
                while (checked(y + stepy) < h);
            }
            while (checked(x + stepx) < w);
            return true;
        }
    }
}
