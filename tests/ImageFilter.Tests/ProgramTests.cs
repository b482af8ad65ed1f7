/*
 * Runs ImageFilter.exe under mono as a child process, passing a numeric key and the path of a PNG
 * drawn into a fresh temporary folder, then opens the image it saves beside the input. Each test
 * draws its input with Draw and runs the program through Run or RunOk. It then checks the exit
 * code, the stderr text, the pixels of the result, or which files exist afterwards. The
 * constructor creates the temporary folder and Dispose deletes it, so the folder holds only what
 * one test and its child process wrote.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace ImageFilter.Tests
{
    /// <summary>
    /// Runs ImageFilter.exe as a user does, from its own output folder, on pictures drawn here.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The trailing separator is trimmed so that GetDirectoryName yields the parent folder. For
        /// example, from root/tests/ImageFilter.Tests/bin/Debug/net48 the configuration name is
        /// Debug, and the five ".." steps reach root, giving root/src/bin/Debug/net48.
        /// </summary>
        static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        // The program is built beside the tests in the same configuration: src/bin/CONFIG/net48.
        static readonly string ProgramDir = Path.GetFullPath(Path.Combine(TestDir, "..", "..", "..", "..", "..",
            "src", "bin", Path.GetFileName(Path.GetDirectoryName(TestDir)), "net48"));

        /// <summary>
        /// A GUID with no hyphens gives each test instance its own folder, so
        /// UnknownKeySavesNothing can expect only its own file there.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ImageFilterTests_" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Recursive delete, so subfolders such as my.pics and my_filter.pics are removed too.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The name may include a subfolder, which is created first. The colour callback is asked
        /// for every pixel, row by row, and the full path is returned for passing to the program.
        /// </summary>
        string Draw(string name, int width, int height, Func<int, int, Color> colour)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(width, height))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, colour(x, y));
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        // With no DISPLAY, Mono cannot open the message box, so a failure ends the child with its
        // stack trace on stderr instead of waiting on a dialog.
        static int Run(int key, string image, out string stderr)
        {
            // The key goes first and the image path second, quoted because the temporary path may
            // contain spaces. The working directory lets the relative exe name resolve.
            var start = new ProcessStartInfo("mono", "ImageFilter.exe " + key + " \"" + image + "\"")
            {
                WorkingDirectory = ProgramDir,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables.Remove("DISPLAY");
            using (var process = Process.Start(start))
            {
                // Stderr is read to the end before waiting, so the child cannot block on a full
                // pipe while this side waits for it to exit.
                stderr = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "ImageFilter.exe did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Stderr is the assert message, so a failing run shows the child's trace. The caller
        /// disposes the returned bitmap.
        /// </summary>
        static Bitmap RunOk(int key, string image, string result)
        {
            string stderr;
            Assert.True(Run(key, image, out stderr) == 0, stderr);
            return new Bitmap(Path.Combine(Path.GetDirectoryName(image), result));
        }

        static void AssertColour(Color expected, Color actual)
        {
            // Comparing ARGB values lets named colours such as Color.White match FromArgb colours
            // with the same channels.
            Assert.Equal(expected.ToArgb(), actual.ToArgb());
        }

        [Fact]
        public void OldPhotoTurnsWhiteSepiaAndKeepsBlack()
        {
            string image = Draw("photo.png", 3, 2, (x, y) => x == 0 ? Color.White : Color.Black);
            using (Bitmap result = RunOk(3, image, "photo_filter.png"))
            {
                Assert.Equal(new Size(3, 2), result.Size);
                // Column 0 is white on input and is expected to become (255, 255, 238).
                AssertColour(Color.FromArgb(255, 255, 238), result.GetPixel(0, 1));
                AssertColour(Color.Black, result.GetPixel(1, 1));
            }
        }

        [Fact]
        public void ResultGoesBeforeTheExtensionInAFolderWithADot()
        {
            // The folder and file names both contain dots. The suffix must go before the file's
            // last dot, giving a.b_filter.png.
            string image = Draw(Path.Combine("my.pics", "a.b.png"), 2, 2, (x, y) => Color.White);
            using (RunOk(3, image, "a.b_filter.png")) { }
        }

        [Fact]
        public void OilPaintKeepsTwoFlatAreas()
        {
            Color left = Color.FromArgb(200, 40, 40), right = Color.FromArgb(40, 80, 200);
            string image = Draw("areas.png", 40, 30, (x, y) => x < 20 ? left : right);
            using (Bitmap result = RunOk(4, image, "areas_filter.png"))
            {
                Assert.Equal(new Size(40, 30), result.Size);
                // Columns 10 and 30 on rows 5 to 24 lie ten pixels from the split and from the
                // image borders.
                for (int y = 5; y < 25; y++)
                {
                    AssertColour(left, result.GetPixel(10, y));
                    AssertColour(right, result.GetPixel(30, y));
                }
            }
        }

        [Fact]
        public void OilPaintPaintsTheLeftmostColumnOnEveryRow()
        {
            Color grey = Color.FromArgb(200, 200, 200);
            string image = Draw("stripe.png", 20, 12, (x, y) => x == 0 ? Color.Black : grey);
            using (Bitmap result = RunOk(4, image, "stripe_filter.png"))
            {
                // Column 0 is black on input and must come out grey on every row from 1 down.
                for (int y = 1; y < 12; y++)
                    AssertColour(grey, result.GetPixel(0, y));
            }
        }

        [Fact]
        public void PencilSketchIsGreyAndDarkensTheEdge()
        {
            string image = Draw("edge.png", 40, 30, (x, y) => x < 20 ? Color.FromArgb(180, 200, 230) : Color.FromArgb(60, 40, 30));
            using (Bitmap result = RunOk(1, image, "edge_filter.png"))
            {
                Assert.Equal(new Size(40, 30), result.Size);
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                    {
                        Color c = result.GetPixel(x, y);
                        // Every pixel must have equal red, green and blue.
                        Assert.True(c.R == c.G && c.G == c.B, "not grey at " + x + "," + y + ": " + c);
                    }
                // Column 19, beside the colour boundary, must be darker than column 8 inside the
                // flat area.
                Assert.True(result.GetPixel(19, 15).R < result.GetPixel(8, 15).R);
            }
        }

        [Fact]
        public void ColourPencilSketchKeepsRedAndDarkensTheEdge()
        {
            string image = Draw("red.png", 40, 30, (x, y) => x < 20 ? Color.FromArgb(200, 30, 30) : Color.FromArgb(220, 220, 220));
            using (Bitmap result = RunOk(2, image, "red_filter.png"))
            {
                Color flat = result.GetPixel(8, 15), edge = result.GetPixel(19, 15);
                // The flat area must stay clearly red, with red over 100 above both other
                // channels.
                Assert.True(flat.R > flat.G + 100 && flat.R > flat.B + 100, "not red: " + flat);
                Assert.True(edge.R + edge.G + edge.B < flat.R + flat.G + flat.B, edge + " not darker than " + flat);
            }
        }

        [Fact]
        public void UnknownKeySavesNothing()
        {
            string image = Draw("photo.png", 2, 2, (x, y) => Color.White);
            string stderr;
            Assert.Equal(0, Run(5, image, out stderr));
            // GetFiles lists only the top level, so this checks that no output file appeared
            // beside the input.
            Assert.Equal(new[] { image }, Directory.GetFiles(dir));
        }

        [Fact]
        public void FailureGoesToTheMessageBox()
        {
            // A file name with no dot fails even in a folder with one, where the suffix must not
            // go: nothing is saved in the folder that the suffix would name.
            string image = Draw(Path.Combine("my.pics", "nodot"), 2, 2, (x, y) => Color.White);
            // This is the folder a wrongly placed suffix would name. It is created empty so that
            // afterwards it can be checked for files.
            string wrong = Directory.CreateDirectory(Path.Combine(dir, "my_filter.pics")).FullName;
            string stderr;
            Assert.NotEqual(0, Run(3, image, out stderr));
            Assert.Contains("System.Windows.Forms.MessageBox.Show", stderr);
            Assert.Empty(Directory.GetFiles(wrong));
        }
    }
}
