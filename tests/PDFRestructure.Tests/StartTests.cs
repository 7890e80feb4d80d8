/*
 * Runs the built PDFRestructure.exe under mono as a child process and checks its exit code, its
 * standard output and the package it writes. One test calls WordZipProcessing.process directly on
 * a folder without the input file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace WordProcessing.Tests
{
    public class StartTests
    {
        // the program as README starts it; under it WordZipProcessing finds 7-Zip beside PDFRestructure.exe
        private static int Start(string arguments, out string output)
        {
            // Only the program path is quoted here, so callers must quote the paths inside
            // arguments themselves.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDFRestructure.exe") + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so the child cannot block on
                // a full pipe while the test waits for it to exit.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void TurnsTheVectorImagesOfTheSavedDocxIntoPng()
        {
            string dir = Docx.Folder();
            // The input has two inline pictures: rId1 points at image1.wmf, the black-rectangle
            // WMF, and rId2 points at image2.png.
            string input = Docx.Write(dir, "<w:p>" + Docx.Picture(1, 1) + Docx.Picture(2, 2) + "</w:p>", "wmf", "png");
            string outputDir = Docx.Folder();
            string output;

            Assert.Equal(0, Start("\"" + input + "\" \"" + outputDir + "\"", out output));

            Docx result = new Docx(Path.Combine(outputDir, "in.docx"));
            XmlNodeList blips = result.Select("//a:blip");
            // The WMF is replaced by a new part named image1_1.png, the blip is pointed at it, and
            // the old WMF part is gone from the package.
            Assert.Equal("word/media/image1_1.png", result.Target(blips[0]));
            Assert.False(result.Parts.ContainsKey("word/media/image1.wmf"));
            using (Bitmap png = new Bitmap(new MemoryStream(result.Parts["word/media/image1_1.png"])))
            {
                // The WMF rectangle spans units 100..900 by 100..400 of its 1000 x 500 window, so
                // the centre of the picture must come out black.
                Assert.Equal(Color.Black.ToArgb(), png.GetPixel(png.Width / 2, png.Height / 2).ToArgb());
                Assert.Equal(Color.White.ToArgb(), png.GetPixel(png.Width / 20, png.Height / 10).ToArgb());
            }
            Assert.Equal("word/media/image2.png", result.Target(blips[1]));
            // The raster picture must keep its name and come out byte-for-byte unchanged.
            Assert.Equal(new Docx(input).Parts["word/media/image2.png"], result.Parts["word/media/image2.png"]);
            string types = Encoding.UTF8.GetString(result.Parts["[Content_Types].xml"]);
            // The input's content types declared neither png nor gif, so both defaults have to be
            // added by the run.
            Assert.Contains("Extension=\"png\" ContentType=\"image/png\"", types);
            Assert.Contains("Extension=\"gif\" ContentType=\"image/gif\"", types);
        }

        [Fact]
        public void ShowsItsUsageWithoutAnOutputFolder()
        {
            string output;

            // With only the input argument and no output folder, the program must exit with 1 and
            // print text that starts with the usage line.
            Assert.Equal(1, Start("in.docx", out output));
            Assert.StartsWith("usage:", output);
        }

        [Fact]
        public void ZipProcessingFailsWithoutTheDocx()
        {
            // The folder is empty, and the trailing separator lets the input path and the output
            // folder be built from the same string.
            string dir = Docx.Folder() + Path.DirectorySeparatorChar;

            Assert.False(new WordZipProcessing().process(dir + "in.docx", dir));
        }
    }
}
