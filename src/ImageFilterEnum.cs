/*
 * Numeric filter keys; the command-line key is compared against these values.
 */
namespace ImageFilter
{
    enum ImageFilterEnum
    {
        PenFilter = 1,
        ColorPenFilter = 2,
        OldPhotoFilter = 3,
        PaintFilter = 4
    }
}
