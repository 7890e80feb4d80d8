/*
 * Checks two rules directly: that ImageTrim crops to the drawing plus its margin and refuses an
 * all-white image, and that reWriteContentTypesFile leaves a content types file that already
 * declares png and gif unchanged.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace WordProcessing.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ImageTrimKeepsTheMarginAroundTheDrawingAndFailsOnWhite()
        {
            // The black rectangle covers x 20..29 and y 10..14, which is 10 x 5 pixels, so a
            // margin of 2 gives 14 x 9. The pixel at 2,2 is the rectangle's top-left corner and
            // 11,6 its bottom-right, while 1,1 and 12,7 lie in the white margin.
            Bitmap source = new Bitmap(50, 40);
            using (Graphics graphics = Graphics.FromImage(source))
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(Brushes.Black, 20, 10, 10, 5);
            }
            Bitmap trimmed = null;
            int width = 0;
            int height = 0;

            Assert.True(Util.ImageTrim(source, ref trimmed, ref width, ref height, 2));
            Assert.Equal(new[] { 14, 9, 14, 9 }, new[] { width, height, trimmed.Width, trimmed.Height });
            Assert.Equal(Color.White.ToArgb(), trimmed.GetPixel(1, 1).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), trimmed.GetPixel(2, 2).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), trimmed.GetPixel(11, 6).ToArgb());
            Assert.Equal(Color.White.ToArgb(), trimmed.GetPixel(12, 7).ToArgb());

            // Once cleared to white there is no drawn pixel left, so ImageTrim has to return
            // false.
            using (Graphics graphics = Graphics.FromImage(source))
                graphics.Clear(Color.White);
            Assert.False(Util.ImageTrim(source, ref trimmed, ref width, ref height, 2));
        }

        [Fact]
        public void ContentTypesWithPngAndGifStayAsTheyAre()
        {
            string dir = Docx.Folder();
            string types = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"gif\" ContentType=\"image/gif\"/><Default Extension=\"png\" ContentType=\"image/png\"/></Types>";
            File.WriteAllText(Path.Combine(dir, "[Content_Types].xml"), types);

            Assert.True(new WordZipProcessing().reWriteContentTypesFile(dir));
            // The text must match exactly, so the rewrite may not reorder or re-serialise a file
            // that already has both defaults.
            Assert.Equal(types, File.ReadAllText(Path.Combine(dir, "[Content_Types].xml")));
        }
    }
}
