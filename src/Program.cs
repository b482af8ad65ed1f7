/*
 * Reads a numeric filter key and an image path from the command line, applies the matching filter
 * and saves the result next to the input with "_filter" inserted before the extension. Keys 1 and
 * 2 lock the source, a same-sized copy and a texture image, then hand their raw pixels to the
 * native pencil routines. Key 3 runs a per-pixel colour remap and key 4 a sliding-window histogram
 * filter, both in managed code. Each filter returns or fills a separate bitmap, which the
 * dispatcher saves, and any exception raised inside the dispatcher is shown in a message box.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ImageFilter
{
    class Program
    {
        
        static void Main(string[] args)
        {
            // With no arguments the program exits without doing anything; once any argument
            // exists, both args[0] and args[1] are read.
            if (args.Length > 0)
            {
                // args[0] is parsed as the filter key; a number matching no ImageFilterEnum value
                // reaches the switch and produces no output.
                ImageFilterProcess(int.Parse(args[0]),args[1]);
            }
        }

        /// <summary>
        /// 图片整型处理操作
        /// </summary>
        /// <param name="key">键值</param>
        /// <param name="imagepath">路径</param>
        static unsafe void ImageFilterProcess(int key, string imagepath)
        {
            try
            {
                // The suffix goes before the last dot of the file name, the extension's, so
                // "my.pics/a.b.png" becomes "my.pics/a.b_filter.png"; a file name with no dot makes
                // LastIndexOf return -1 and Substring throw, which the catch below reports.
                int dot = imagepath.LastIndexOf('.', imagepath.Length - 1, System.IO.Path.GetFileName(imagepath).Length);
                string path = imagepath.Substring(0, dot) + "_filter" + imagepath.Substring(dot, imagepath.Length - dot);
                // The source is loaded before dispatch, so an unreadable image fails here for
                // every key.
                Bitmap srcimg = new Bitmap(imagepath);
                switch (key)
                {
                    case (int)ImageFilterEnum.PenFilter:
                    case (int)ImageFilterEnum.ColorPenFilter:
                        // The destination is a second load of the same file, so it starts with the
                        // source's size, pixel format and pixels; that is why the source's stride
                        // is passed for both buffers.
                        Bitmap dstimg = new Bitmap(imagepath);
                        // Texture.jpg is resolved against the current working directory, not the
                        // input image's folder; if it is missing the constructor throws and the
                        // catch reports it.
                        Bitmap textureimage = new Bitmap("Texture.jpg");
                        // Each image is locked in its own stored pixel format, and the native call
                        // receives no format argument, only pointers, sizes and strides.
                        BitmapData srcbitmapdata = srcimg.LockBits(new Rectangle(0, 0, srcimg.Width, srcimg.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, srcimg.PixelFormat);
                        BitmapData dstbitmapdata = dstimg.LockBits(new Rectangle(0, 0, dstimg.Width, dstimg.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, dstimg.PixelFormat);
                        BitmapData textureimagebitmapdata = textureimage.LockBits(new Rectangle(0, 0, textureimage.Width, textureimage.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, textureimage.PixelFormat);
                        int width = srcimg.Width, height = srcimg.Height;
                        int stride = srcbitmapdata.Stride;
                        int texturewidth = textureimage.Width, textureheight = textureimage.Height;
                        int texturestride = textureimagebitmapdata.Stride;

                        byte* srcbmpptr = (byte*)srcbitmapdata.Scan0;
                        byte* dstbmpptr = (byte*)dstbitmapdata.Scan0;
                        byte* texturebmpptr = (byte*)textureimagebitmapdata.Scan0;

                        if (key == (int)ImageFilterEnum.PenFilter)
                        {
                            // kernelsz, dirNum and gamma are omitted here, so 6, 8 and 1 are
                            // passed.
                            ImageFilterApi.PencilDraw(srcbmpptr, dstbmpptr, width, height, stride, texturebmpptr, texturewidth, textureheight, texturestride);
                        }
                        else
                        {
                            ImageFilterApi.ColorPencilDraw(srcbmpptr, dstbmpptr, width, height, stride, texturebmpptr, texturewidth, textureheight, texturestride);
                        }
                        // Unlocking after the native call lets dstimg's pixels, as written through
                        // the pointer, be the ones saved.
                        textureimage.UnlockBits(textureimagebitmapdata);
                        srcimg.UnlockBits(srcbitmapdata);
                        dstimg.UnlockBits(dstbitmapdata);
                        dstimg.Save(path);
                        break;
                    case (int)ImageFilterEnum.OldPhotoFilter:
                        // OldPhotoFilter returns a new bitmap, so srcimg itself is never changed.
                        OldPhotoFilter(srcimg).Save(path);
                        break;
                    case (int)ImageFilterEnum.PaintFilter:
                        // Radius 3 and smooth 10 give a 7×7 window sorted into 10 intensity
                        // levels.
                        WaterAndOilFilter(srcimg, 3, 10).Save(path);
                        break;
                }

            }
            catch (Exception ex)
            {
                // Exceptions from path handling, loading, filtering or saving end here; no output
                // file is written and the process then exits.
                MessageBox.Show(ex.ToString());
            }

        }

        /// <summary>
        /// 老照片滤镜
        /// </summary>
        static unsafe Bitmap OldPhotoFilter(Bitmap src)
        {
            // Works on a copy locked as 32bpp ARGB, so every pixel is 4 bytes in blue, green, red,
            // alpha order and src stays unchanged.
            Bitmap dst = new Bitmap(src);
            int width = src.Width;
            int height = src.Height;
            System.Drawing.Imaging.BitmapData bitmapData = dst.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            byte* scan0 = (byte*)bitmapData.Scan0;
            // nOffset is the count of padding bytes after the width*4 pixel bytes of each row,
            // skipped after the inner loop.
            int nOffset = bitmapData.Stride - width * 4;
            int r, g, b;
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    b = scan0[0];
                    g = scan0[1];
                    r = scan0[2];

                    // Each output channel is a weighted mix of all three inputs; for white
                    // (255,255,255) it gives R 344, G 306, B 238 before clamping.
                    int newR = (int)(0.393 * r + 0.769 * g + 0.189 * b);
                    int newG = (int)(0.349 * r + 0.686 * g + 0.168 * b);
                    int newB = (int)(0.272 * r + 0.534 * g + 0.131 * b);
                    // Values above 255 are capped before the byte cast, which would otherwise wrap
                    // (344 would become 88).
                    newB = newB > 255 ? 255 : newB;
                    newB = newB < 0 ? 0 : newB;
                    newG = newG > 255 ? 255 : newG;
                    newG = newG < 0 ? 0 : newG;
                    newR = newR > 255 ? 255 : newR;
                    newR = newR < 0 ? 0 : newR;
                    // Only the three colour bytes are rewritten; the alpha byte at offset 3 keeps
                    // its value.
                    scan0[0] = (byte)newB;
                    scan0[1] = (byte)newG;
                    scan0[2] = (byte)newR;
                    scan0 += 4;
                }
                scan0 += nOffset;
            }
            dst.UnlockBits(bitmapData);

            return dst;
        }

        /// <summary>
        /// 油画滤镜
        /// </summary>
        static Bitmap WaterAndOilFilter(Bitmap srcBitmap, int radius, int smooth)
        {
            // A zero radius returns the very same srcBitmap object rather than a copy.
            if (radius == 0) return srcBitmap;
            // smooth is the number of intensity bins and must be at least 1 so every bin index
            // below is valid.
            smooth = smooth < 1 ? 1 : smooth;
            Bitmap dstBitmap = new Bitmap(srcBitmap);

            int width = srcBitmap.Width;
            int height = srcBitmap.Height;
            // Keeps mirrored offsets inside the image; for a 5-pixel-high image and radius 3, 5/2
            // is 2, so radius becomes (int)1.5 = 1.
            if (radius > Math.Min(width, height) / 2)
                radius = (int)(Math.Min(width, height) / 2 - 0.5);

            System.Drawing.Imaging.BitmapData srcData =
                        dstBitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                        System.Drawing.Imaging.ImageLockMode.ReadWrite,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            //直接获取第一个图像数据区的起始地址

            IntPtr srcptr = srcData.Scan0;

            //图像像素总数（字节数）

            int srcLength = height * srcData.Stride;

            //创建一维数组

            byte[] Srcarray = new byte[srcLength];

            //从起始地址开始，把图像数据复制到数组中

            System.Runtime.InteropServices.Marshal.Copy(srcptr, Srcarray, 0, srcLength);

            // Reads always come from the unfiltered Srcarray. Because Dstarray starts as a clone,
            // alpha and any byte the loops leave unwritten keep their source values.
            byte[] Dstarray = (byte[])Srcarray.Clone();

            int stride = srcData.Stride;



            int bytesperpixel = 4;
            // The unsuffixed arrays hold the window histogram for column 0 of the current row. The
            // "2" arrays are copied from them each row and slid rightward, so the column-0 state
            // survives for the next row's vertical step.
            int[] intensityCount = new int[smooth];

            int[] sumR = new int[smooth];
            int[] sumG = new int[smooth];
            int[] sumB = new int[smooth];
            int[] intensityCount2 = new int[smooth];
            int[] sumR2 = new int[smooth];
            int[] sumG2 = new int[smooth];
            int[] sumB2 = new int[smooth];

            int curMax = 0;
            int MaxIndex = 0;
            int PosR;
            int PosG;
            int PosB;
            int intensity;
            int intensity2;
            bool firstRow = true;

            for (int y = 0; y < height; y++)
            {
                if (firstRow)
                {
                    // Builds the window around pixel (0,0); Math.Abs mirrors negative offsets, so
                    // radius 3 covers rows and columns 3,2,1,0,1,2,3.
                    for (int j = -radius; j <= radius; j++)
                    {
                        for (int k = -radius; k <= radius; k++)
                        {
                            // The bytes at offsets 0, 1 and 2 of a pixel go into the values named
                            // r, g and b; they are written back to the same offsets.
                            PosR = Math.Abs(k) * bytesperpixel + Math.Abs(j) * stride;
                            PosG = PosR + 1;
                            PosB = PosR + 2;
                            int r2 = Srcarray[PosR];
                            int g2 = Srcarray[PosG];
                            int b2 = Srcarray[PosB];

                            intensity = (r2 + g2 + b2) / 3;
                            // intensity runs 0..255, so the bin intensity*smooth>>8 runs
                            // 0..smooth-1; with smooth 10, intensity 200 gives 2000>>8 = 7 and 255
                            // gives 9.
                            intensity2 = (intensity * smooth) >> 8;

                            intensityCount[intensity2]++;
                            sumR[intensity2] += r2;
                            sumG[intensity2] += g2;
                            sumB[intensity2] += b2;
                        }
                    }
                    Array.Copy(intensityCount, intensityCount2, smooth);

                    Array.Copy(sumR, sumR2, smooth);

                    Array.Copy(sumG, sumG2, smooth);

                    Array.Copy(sumB, sumB2, smooth);

                    firstRow = false;
                }
                else
                {
                    // Slides the column-0 window down one row by removing row y-radius-1 and
                    // adding row y+radius. For y=1, radius 3 it removes row |−3| = 3 (the mirror
                    // counted at y=0) and adds row 4; rows past the bottom wrap via % height.
                    for (int k = -radius; k <= radius; k++)
                    {
                        PosR = Math.Abs(k) * bytesperpixel + Math.Abs(y - radius - 1) * stride;
                        PosG = PosR + 1;
                        PosB = PosR + 2;
                        int r1 = Srcarray[PosR];
                        int g1 = Srcarray[PosG];
                        int b1 = Srcarray[PosB];
                        intensity = (r1 + g1 + b1) / 3;
                        intensity2 = (intensity * smooth) >> 8;
                        intensityCount[intensity2]--;
                        sumR[intensity2] -= r1;
                        sumG[intensity2] -= g1;
                        sumB[intensity2] -= b1;

                        PosR = Math.Abs(k) * bytesperpixel + Math.Abs(y + radius) % height * stride;
                        PosG = PosR + 1;
                        PosB = PosR + 2;
                        int r2 = Srcarray[PosR];
                        int g2 = Srcarray[PosG];
                        int b2 = Srcarray[PosB];

                        intensity = (r2 + g2 + b2) / 3;
                        intensity2 = (intensity * smooth) >> 8;

                        intensityCount[intensity2]++;
                        sumR[intensity2] += r2;
                        sumG[intensity2] += g2;
                        sumB[intensity2] += b2;
                    }
                    // Restart the horizontal working histogram from this row's column-0 window.
                    Array.Copy(intensityCount, intensityCount2, smooth);

                    Array.Copy(sumR, sumR2, smooth);

                    Array.Copy(sumG, sumG2, smooth);

                    Array.Copy(sumB, sumB2, smooth);

                }

                // The fullest bin wins; the strict < keeps the lowest bin on ties, and curMax is
                // that bin's pixel count.
                curMax = 0;
                MaxIndex = 0;

                for (int l = 0; l < smooth; l++)
                {
                    if (curMax < intensityCount2[l])
                    {
                        curMax = intensityCount2[l];

                        MaxIndex = l;
                    }
                }

                PosR = y * stride;

                // Column 0 gets the per-channel mean of the pixels in the winning bin.
                Dstarray[PosR + 0] = (byte)(sumR2[MaxIndex] / curMax);

                Dstarray[PosR + 1] = (byte)(sumG2[MaxIndex] / curMax);

                Dstarray[PosR + 2] = (byte)(sumB2[MaxIndex] / curMax);

                // Slides the window right: for each of the 2*radius+1 rows it drops column
                // j-radius-1 (mirrored by Math.Abs) and adds column j+radius, wrapped by % width.
                // For j=1, radius 3 that drops column 3 and adds column 4.
                for (int j = 1; j < width; j++)
                {
                    for (int k = -radius; k <= radius; k++)
                    {
                        PosR = Math.Abs(j - radius - 1) * bytesperpixel + Math.Abs(y + k) % height * stride;
                        PosG = PosR + 1;
                        PosB = PosR + 2;
                        int r1 = Srcarray[PosR];
                        int g1 = Srcarray[PosG];
                        int b1 = Srcarray[PosB];
                        intensity = (r1 + g1 + b1) / 3;
                        intensity2 = (intensity * smooth) >> 8;
                        intensityCount2[intensity2]--;
                        sumR2[intensity2] -= r1;
                        sumG2[intensity2] -= g1;
                        sumB2[intensity2] -= b1;

                        PosR = Math.Abs(j + radius) % width * bytesperpixel + Math.Abs(y + k) % height * stride;
                        PosG = PosR + 1;
                        PosB = PosR + 2;
                        int r2 = Srcarray[PosR];
                        int g2 = Srcarray[PosG];
                        int b2 = Srcarray[PosB];

                        intensity = (r2 + g2 + b2) / 3;
                        intensity2 = (intensity * smooth) >> 8;

                        intensityCount2[intensity2]++;
                        sumR2[intensity2] += r2;
                        sumG2[intensity2] += g2;
                        sumB2[intensity2] += b2;
                    }

                    curMax = 0;
                    MaxIndex = 0;

                    for (int l = 0; l < smooth; l++)
                    {
                        if (curMax < intensityCount2[l])
                        {
                            curMax = intensityCount2[l];

                            MaxIndex = l;
                        }
                    }

                    // Each later pixel in the row is written the same way, as the mean colour of
                    // the window's fullest intensity bin.
                    PosR = j * bytesperpixel + y * stride;

                    Dstarray[PosR + 0] = (byte)(sumR2[MaxIndex] / curMax);

                    Dstarray[PosR + 1] = (byte)(sumG2[MaxIndex] / curMax);

                    Dstarray[PosR + 2] = (byte)(sumB2[MaxIndex] / curMax);
                }
            }




            //将数组的所有像素值复制到第二图像的数据区

            System.Runtime.InteropServices.Marshal.Copy(Dstarray, 0, srcptr, srcLength);

            //解锁图像源的数据区

            dstBitmap.UnlockBits(srcData);

            // dstBitmap holds the filtered pixels, while srcBitmap is left as it was.
            return dstBitmap;
        }

       
    }
}
