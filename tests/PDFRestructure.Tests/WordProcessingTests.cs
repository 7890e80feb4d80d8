/*
 * Runs WordProcessing.process end to end on generated documents and checks paragraph by paragraph
 * which drawings remain, what kind of image each one points at, whether GIFs have a transparent
 * corner, and whether a floating picture keeps its offsets. One document mixes an OLE equation, a
 * chart, a formula field, math, inline and floating WMF pictures and five floating shapes. Another
 * holds only PNG pictures and a PAGE field and must come through unchanged. A file that is not a
 * zip package must make process return false.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace WordProcessing.Tests
{
    public class WordProcessingTests
    {
        private const string SHAPE = "<wps:wsp><wps:spPr><a:prstGeom prst=\"rect\"/></wps:spPr><wps:bodyPr/></wps:wsp>";

        // each drawing of a paragraph: inline or anchor, and the kind of its picture
        private static string Drawings(Docx result, XmlNode paragraph)
        {
            // The result reads like "inline:gif,anchor:png", one entry per drawing; a paragraph
            // without drawings gives an empty string.
            return string.Join(",", paragraph.SelectNodes(".//w:drawing/*", result.Ns).Cast<XmlNode>().Select(drawing =>
                drawing.LocalName + ":" + Path.GetExtension(result.Target(drawing.SelectSingleNode(".//a:blip", result.Ns))).TrimStart('.')));
        }

        private static bool Transparent(Docx result, XmlNode paragraph)
        {
            // Transparency is judged only by the alpha of the top-left pixel of the GIF the
            // paragraph's first blip points at.
            string gif = result.Target(paragraph.SelectSingleNode(".//a:blip", result.Ns));
            using (Bitmap bitmap = new Bitmap(new MemoryStream(result.Parts[gif])))
                return 0 == bitmap.GetPixel(0, 0).A;
        }

        [Fact]
        public void TurnsObjectsFieldsEquationsAndShapesIntoGifPictures()
        {
            string dir = Docx.Folder();
            string output = Docx.Folder();
            // The paragraphs, in order, are an OLE equation whose image is rId1, a chart whose
            // rId9 has no relationship, a "= 2 + 3" field after the text "a", an oMath, an inline
            // WMF picture, and a floating WMF picture at 127000, 254000 EMU (10 pt, 20 pt). The
            // last paragraph holds five floating shapes at x = id × 1270000 EMU, which is 700 pt
            // to 1100 pt.
            string input = Docx.Write(dir,
                "<w:p><w:r><w:object><v:shape id=\"_x0000_i1025\" style=\"width:100pt;height:50pt\"><v:imagedata r:id=\"rId1\"/></v:shape>"
                + "<o:OLEObject Type=\"Embed\" ProgID=\"Equation.3\" ShapeID=\"_x0000_i1025\"/></w:object></w:r></w:p>"
                + "<w:p>" + Docx.Drawing(2, "chart", "<c:chart xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" r:id=\"rId9\"/>") + "</w:p>"
                + "<w:p><w:r><w:t>a</w:t></w:r><w:fldSimple w:instr=\" = 2 + 3 \"><w:r><w:t>5</w:t></w:r></w:fldSimple></w:p>"
                + "<w:p><m:oMath><m:r><m:t>x=1</m:t></m:r></m:oMath></w:p>"
                + "<w:p>" + Docx.Picture(5, 2) + "</w:p>"
                + "<w:p>" + Docx.Picture(6, 3, true, 127000, 254000) + "</w:p>"
                + "<w:p>" + string.Concat(Enumerable.Range(7, 5).Select(id => Docx.Drawing(id, "wordprocessingShape", SHAPE, true, id * 1270000))) + "</w:p>",
                "wmf", "wmf", "wmf");

            Assert.True(new WordProcessing().process(input, output));

            Docx result = new Docx(Path.Combine(output, "in.docx"));
            XmlNode[] paragraphs = result.Select("/w:document/w:body/w:p").Cast<XmlNode>().ToArray();
            // The first four paragraphs must each end up as one inline GIF. The inline WMF picture
            // stays WMF, the floating one becomes a floating GIF, and the five shapes turn into a
            // single inline PNG.
            Assert.Equal(new[] { "inline:gif", "inline:gif", "inline:gif", "inline:gif", "inline:wmf", "anchor:gif", "inline:png" },
                paragraphs.Select(p => Drawings(result, p)));
            Assert.Equal(0, result.Select("//w:object | //w:fldSimple | //m:oMath").Count);
            // Only the field's result is replaced, so the run before it keeps its text "a".
            Assert.Equal("a", paragraphs[2].InnerText);
            // The chart paragraph is the only one of the first four whose GIF must not have a
            // transparent corner.
            Assert.Equal(new[] { true, false, true, true }, paragraphs.Take(4).Select(p => Transparent(result, p)));
            // The converted floating picture must keep its horizontal and vertical offsets
            // unchanged.
            Assert.Equal("127000 254000", string.Join(" ", paragraphs[5].SelectNodes(".//wp:posOffset", result.Ns).Cast<XmlNode>().Select(n => n.InnerText)));
        }

        [Fact]
        public void LeavesRasterPicturesAndOtherFieldsAlone()
        {
            string dir = Docx.Folder();
            string input = Docx.Write(dir,
                "<w:p>" + Docx.Picture(1, 1) + "</w:p>"
                + "<w:p><w:fldSimple w:instr=\" PAGE \"><w:r><w:t>1</w:t></w:r></w:fldSimple></w:p>"
                + "<w:p>" + Docx.Picture(3, 2, true, 127000, 0) + "</w:p>",
                "png", "png");
            string output = Docx.Folder();

            Assert.True(new WordProcessing().process(input, output));

            Docx result = new Docx(Path.Combine(output, "in.docx"));
            // The middle paragraph has no drawing, so its expected entry is empty, and the PAGE
            // field must survive as the single fldSimple.
            Assert.Equal(new[] { "inline:png", "", "anchor:png" }, result.Select("/w:document/w:body/w:p").Cast<XmlNode>().Select(p => Drawings(result, p)));
            Assert.Equal(1, result.Select("//w:fldSimple").Count);
        }

        [Fact]
        public void FailsOnAFileThatIsNotADocx()
        {
            string dir = Docx.Folder();
            // The file has the .docx name but holds plain text, so opening it as a package fails
            // and process must return false.
            File.WriteAllText(Path.Combine(dir, "in.docx"), "not a package");

            Assert.False(new WordProcessing().process(Path.Combine(dir, "in.docx"), dir));
        }
    }
}
