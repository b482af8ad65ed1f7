/*
 * Declares the two native pencil-drawing entry points in pencildraw.dll. Each takes raw pointers
 * to locked source, destination and texture pixel buffers, with each buffer's width, height and
 * row stride.
 */
using System.Runtime.InteropServices;



namespace ImageFilter
{
    static class ImageFilterApi
    {
        /// <summary>
        /// Callers that leave out kernelsz, dirNum or gamma get these defaults filled in at the
        /// call site.
        /// </summary>
        [DllImport("pencildraw.dll", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern unsafe void PencilDraw(byte* Src, byte* Dest, int Width, int Height, int Stride,
        byte* Tex, int TexWidth, int TexHeight, int TexStride,
        int kernelsz = 6, int dirNum = 8, double gamma = 1);

        [DllImport("pencildraw.dll", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern unsafe void ColorPencilDraw(byte* Src, byte* Dest, int Width, int Height, int Stride,
        byte* Tex, int TexWidth, int TexHeight, int TexStride,
        int kernelsz = 6, int dirNum = 8, double gamma = 1);

    }
}
