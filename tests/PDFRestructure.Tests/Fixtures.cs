/*
 * Builds minimal .docx packages for the tests from body XML strings and generated media, and reads
 * a package a run has left back into its parts. Write zips the parts, Drawing and Picture produce
 * the run markup for the body, and Wmf and Png produce the image bytes. The constructor unzips a
 * package, loads word/document.xml and registers the prefixes of NAMESPACES so that Select and
 * Target can query it by XPath. Parallel test runs are turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // the runs share one clipboard

namespace WordProcessing.Tests
{
    // the .docx files and pictures that the tests make, and the package that a run leaves
    class Docx
    {
        public const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// This string is both pasted into the document root and split on spaces by the constructor
        /// to register prefixes, so each entry must stay a single xmlns:prefix="uri" token with no
        /// space inside.
        /// </summary>
        private const string NAMESPACES = "xmlns:w=\"" + W + "\""
            + " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\""
            + " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\""
            + " xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\""
            + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\""
            + " xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\""
            + " xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\""
            + " xmlns:wps=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\"";

        public readonly Dictionary<string, byte[]> Parts = new Dictionary<string, byte[]>();
        public readonly XmlDocument Document = new XmlDocument();
        public readonly XmlNamespaceManager Ns;

        /// <summary>
        /// Each call makes a new folder with a GUID name under the temp path; nothing here deletes
        /// it.
        /// </summary>
        public static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        // writes a .docx whose body holds the paragraphs given; media[i] is word/media/image{i+1} with the relationship rId{i+1}
        public static string Write(string folder, string body, params string[] media)
        {
            // A "wmf" entry gets the bytes of Wmf(), and any other extension gets the bytes of
            // Png(). For example ("wmf", "png") gives word/media/image1.wmf under rId1 and
            // word/media/image2.png under rId2.
            Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
            string relations = "";
            for (int i = 0; i < media.Length; i++)
            {
                relations += string.Format("<Relationship Id=\"rId{0}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\""
                    + " Target=\"media/image{0}.{1}\"/>", i + 1, media[i]);
                parts[string.Format("word/media/image{0}.{1}", i + 1, media[i])] = "wmf" == media[i] ? Wmf() : Png();
            }
            // The content types declare defaults only for rels, xml and wmf, plus the override for
            // the main document part.
            parts["[Content_Types].xml"] = Encoding.UTF8.GetBytes("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"wmf\" ContentType=\"image/x-wmf\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            parts["_rels/.rels"] = Encoding.UTF8.GetBytes("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            parts["word/_rels/document.xml.rels"] = Encoding.UTF8.GetBytes("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + relations + "</Relationships>");
            // The page size is in twips: 12240 / 1440 = 8.5 inch wide and 15840 / 1440 = 11 inch
            // high.
            parts["word/document.xml"] = Encoding.UTF8.GetBytes("<w:document " + NAMESPACES + "><w:body>" + body
                + "<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/></w:sectPr></w:body></w:document>");

            // The package is always named in.docx, and the tests look for the same name in the
            // output folder.
            string path = Path.Combine(folder, "in.docx");
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, byte[]> part in parts)
                {
                    using (Stream stream = zip.CreateEntry(part.Key).Open())
                        stream.Write(part.Value, 0, part.Value.Length);
                }
            }
            return path;
        }

        // a run with a drawing: inline, or floating at x, y (EMU); its graphicData is of the kind given (picture, chart, wordprocessingShape)
        public static string Drawing(int id, string kind, string content, bool floating = false, long x = 0, long y = 0)
        {
            // The extent is in EMU at 12700 per point: 1270000 is 100 pt and 635000 is 50 pt. Only
            // wordprocessingShape takes the 2010 namespace for its graphicData uri, and every
            // other kind is appended to the 2006 drawingml base.
            string drawing = "<wp:extent cx=\"1270000\" cy=\"635000\"/>" + (floating ? "<wp:wrapNone/>" : "")
                + "<wp:docPr id=\"" + id + "\" name=\"Shape " + id + "\"/><a:graphic><a:graphicData uri=\""
                + ("wordprocessingShape" == kind ? "http://schemas.microsoft.com/office/word/2010/" : "http://schemas.openxmlformats.org/drawingml/2006/")
                + kind + "\">" + content + "</a:graphicData></a:graphic>";
            // A floating drawing is positioned relative to the column horizontally and to the
            // paragraph vertically, with x and y written unchanged as the offsets.
            if (floating)
                drawing = "<wp:anchor distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" simplePos=\"0\" relativeHeight=\"1\" behindDoc=\"0\" locked=\"0\" layoutInCell=\"1\" allowOverlap=\"1\">"
                    + "<wp:simplePos x=\"0\" y=\"0\"/><wp:positionH relativeFrom=\"column\"><wp:posOffset>" + x + "</wp:posOffset></wp:positionH>"
                    + "<wp:positionV relativeFrom=\"paragraph\"><wp:posOffset>" + y + "</wp:posOffset></wp:positionV>" + drawing + "</wp:anchor>";
            else
                drawing = "<wp:inline>" + drawing + "</wp:inline>";
            return "<w:r><w:drawing>" + drawing + "</w:drawing></w:r>";
        }

        public static string Picture(int id, int rId, bool floating = false, long x = 0, long y = 0)
        {
            // The blip embeds rId{rId}, so it resolves only if Write was given enough media
            // entries for that number.
            return Drawing(id, "picture", "<pic:pic><pic:blipFill><a:blip r:embed=\"rId" + rId + "\"/></pic:blipFill></pic:pic>", floating, x, y);
        }

        // a placeable WMF of 1000 x 500 units at 480 to the inch: a black rectangle on the window 0,0 - 1000,500
        public static byte[] Wmf()
        {
            short[][] records =
            {
                new short[] { 0x0103, 8 },                  // SetMapMode: MM_ANISOTROPIC
                new short[] { 0x020B, 0, 0 },               // SetWindowOrg
                new short[] { 0x020C, 500, 1000 },          // SetWindowExt
                new short[] { 0x02FC, 0, 0, 0, 0 },         // CreateBrushIndirect: solid black
                new short[] { 0x012D, 0 },                  // SelectObject
                new short[] { 0x041B, 400, 900, 100, 100 }, // Rectangle: bottom, right, top, left
                new short[] { 0x0000 }                      // EOF
            };
            // The ten words are the two key words, a handle of 0, a bounding box from 0,0 to
            // 1000,500, 480 units per inch and two reserved zeros.
            short[] placeable = { unchecked((short)0xCDD7), unchecked((short)0x9AC6), 0, 0, 0, 1000, 500, 480, 0, 0 };
            List<short> words = new List<short>(placeable);
            // The checksum is the XOR of those ten 16-bit words.
            words.Add(placeable.Aggregate((short)0, (sum, word) => (short)(sum ^ word)));
            // The file size is in 16-bit words. The records hold 21 words, plus 2 size words for
            // each of the 7 records, plus the 9 header words, for 44 words in all. The largest
            // record is 2 + 5 = 7 words, which is the 7 in the header.
            int size = 9 + records.Sum(r => 2 + r.Length);
            words.AddRange(new short[] { 1, 9, 0x0300, (short)size, (short)(size >> 16), 1, 7, 0, 0 });
            foreach (short[] record in records)
            {
                // Each record starts with its size in words as a low and a high word, and that
                // size counts those two words and the function word.
                words.AddRange(new short[] { (short)(2 + record.Length), 0 });
                words.AddRange(record);
            }
            return words.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>
        /// The bitmap starts with every pixel at zero, which is fully transparent, and only the
        /// pixel at 5,5 is set to red.
        /// </summary>
        public static byte[] Png()
        {
            using (Bitmap bitmap = new Bitmap(20, 10))
            {
                bitmap.SetPixel(5, 5, Color.Red);
                MemoryStream png = new MemoryStream();
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        // the package that a run left
        public Docx(string path)
        {
            using (ZipArchive zip = new ZipArchive(File.OpenRead(path)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    MemoryStream bytes = new MemoryStream();
                    using (Stream stream = entry.Open())
                        stream.CopyTo(bytes);
                    // Backslashes in entry names are turned into slashes so parts can always be
                    // looked up with forward-slash paths.
                    Parts[entry.FullName.Replace('\\', '/')] = bytes.ToArray();
                }
            }
            Document.Load(new MemoryStream(Parts["word/document.xml"]));
            Ns = new XmlNamespaceManager(Document.NameTable);
            foreach (string name in NAMESPACES.Split(' '))
                Ns.AddNamespace(name.Split('=', ':')[1], name.Split('"')[1]);
        }

        public XmlNodeList Select(string xPath)
        {
            return Document.SelectNodes(xPath, Ns);
        }

        // the media part that a blip's relationship points at
        public string Target(XmlNode blip)
        {
            XmlDocument relations = new XmlDocument();
            relations.Load(new MemoryStream(Parts["word/_rels/document.xml.rels"]));
            string id = blip.Attributes["r:embed"].Value;
            // Relationship targets are relative to the word folder, so "media/image1.png" becomes
            // the part name "word/media/image1.png".
            return "word/" + relations.SelectSingleNode("/*/*[@Id='" + id + "']/@Target").Value;
        }
    }
}
