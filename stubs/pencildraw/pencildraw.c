/*
 * Stand-in for pencildraw.dll, the native pencil-drawing library that ImageFilterApi calls and
 * that this project does not have. The build makes it libpencildraw.so in the program's output
 * folder, where Mono finds it for DllImport("pencildraw.dll"); on Windows the real DLL is used.
 *
 * It draws in the line-and-tone way: pencil strokes along the picture's edges, times a tone
 * taken from the texture. Buffers are rows of Stride bytes with pixels in B, G, R (, A) order;
 * Dest has the layout of Src and only its B, G and R bytes are written.
 */
#include <math.h>
#include <stdlib.h>

#define EPS 1e-3

/* Grey (luma) in 0..1 of a B, G, R pixel. */
static double grey(const unsigned char* p)
{
    return (0.114 * p[0] + 0.587 * p[1] + 0.299 * p[2]) / 255.0;
}

static double keep_off_ends(double v)
{
    return v < EPS ? EPS : v > 1 - EPS ? 1 - EPS : v;
}

static unsigned char to_byte(double v)
{
    return v < 0 ? 0 : v > 255 ? 255 : (unsigned char)lround(v);
}

/* Sum of map along line dir through (x, y), skipping points off the picture; with owner, only
 * the points whose own stroke direction is dir. */
static double line_sum(const double* map, const int* owner, int dir, int x, int y, int width,
    int height, const int* ox, const int* oy, int len)
{
    double sum = 0;
    for (int t = 0; t < len; t++)
    {
        int px = x + ox[dir * len + t], py = y + oy[dir * len + t];
        if (px < 0 || py < 0 || px >= width || py >= height)
            continue;
        int q = py * width + px;
        if (!owner || owner[q] == dir)
            sum += map[q];
    }
    return sum;
}

/* Draws Src into Dest: the grey R = S * T, or with colour the source's colour with its luma
 * replaced by R. */
static void draw(const unsigned char* Src, unsigned char* Dest, int Width, int Height, int Stride,
    const unsigned char* Tex, int TexWidth, int TexHeight, int TexStride,
    int kernelsz, int dirNum, double gamma, int colour)
{
    int n = Width * Height, bpp = Stride / Width, texbpp = TexStride / TexWidth;
    int len = 2 * kernelsz + 1;
    double* I = malloc(n * sizeof(double));
    double* G = malloc(n * sizeof(double));
    double* S = malloc(n * sizeof(double));
    double* R = malloc(n * sizeof(double));
    int* owner = malloc(n * sizeof(int));
    int* ox = malloc(dirNum * len * sizeof(int));
    int* oy = malloc(dirNum * len * sizeof(int));

    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
            I[y * Width + x] = grey(Src + y * Stride + x * bpp);

    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int p = y * Width + x;
            G[p] = (x + 1 < Width ? fabs(I[p + 1] - I[p]) : 0)
                + (y + 1 < Height ? fabs(I[p + Width] - I[p]) : 0);
        }

    for (int d = 0; d < dirNum; d++)
        for (int t = -kernelsz; t <= kernelsz; t++)
        {
            double angle = d * M_PI / dirNum;
            ox[d * len + t + kernelsz] = (int)lround(t * cos(angle));
            oy[d * len + t + kernelsz] = (int)lround(t * sin(angle));
        }

    /* Each pixel's gradient goes to the direction whose line collects the most gradient there. */
    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            double best = -1;
            for (int d = 0; d < dirNum; d++)
            {
                double sum = line_sum(G, NULL, d, x, y, Width, Height, ox, oy, len);
                if (sum > best)
                {
                    best = sum;
                    owner[y * Width + x] = d;
                }
            }
        }

    /* The stroke map sums, over the directions, the gradient given to each along its line. */
    double maxS = 0;
    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            double sum = 0;
            for (int d = 0; d < dirNum; d++)
                sum += line_sum(G, owner, d, x, y, Width, Height, ox, oy, len);
            S[y * Width + x] = sum;
            if (sum > maxS)
                maxS = sum;
        }

    /* Tone: the texture's grey H tiled over the picture, raised to ln I / ln mean(H), so that
     * texture at its mean gives the picture's grey I; dark parts take more of the texture. */
    double meanH = 0;
    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            double h = grey(Tex + (y % TexHeight) * TexStride + (x % TexWidth) * texbpp);
            R[y * Width + x] = h;
            meanH += h;
        }
    meanH = keep_off_ends(meanH / n);

    for (int p = 0; p < n; p++)
    {
        double stroke = maxS > 0 ? pow(1 - S[p] / maxS, gamma) : 1;
        R[p] = stroke * pow(R[p], log(keep_off_ends(I[p])) / log(meanH));
    }

    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int p = y * Width + x;
            const unsigned char* in = Src + y * Stride + x * bpp;
            unsigned char* out = Dest + y * Stride + x * bpp;
            /* Y of YCbCr replaced by R, Cb and Cr kept: converted back, each of B, G and R
             * changes by as much as Y. */
            double change = 255 * (R[p] - I[p]);
            for (int c = 0; c < 3; c++)
                out[c] = to_byte(colour ? in[c] + change : 255 * R[p]);
        }

    free(I);
    free(G);
    free(S);
    free(R);
    free(owner);
    free(ox);
    free(oy);
}

void PencilDraw(unsigned char* Src, unsigned char* Dest, int Width, int Height, int Stride,
    unsigned char* Tex, int TexWidth, int TexHeight, int TexStride,
    int kernelsz, int dirNum, double gamma)
{
    draw(Src, Dest, Width, Height, Stride, Tex, TexWidth, TexHeight, TexStride, kernelsz, dirNum, gamma, 0);
}

void ColorPencilDraw(unsigned char* Src, unsigned char* Dest, int Width, int Height, int Stride,
    unsigned char* Tex, int TexWidth, int TexHeight, int TexStride,
    int kernelsz, int dirNum, double gamma)
{
    draw(Src, Dest, Width, Height, Stride, Tex, TexWidth, TexHeight, TexStride, kernelsz, dirNum, gamma, 1);
}
