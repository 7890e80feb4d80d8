// Stand-in for Microsoft Word: Word cannot run here, so this plays its part over a .docx package.
// word/document.xml is held as an XmlDocument that every member reads and changes; positions count
// the body's characters in order: each text character (w:t, m:t), each object (w:drawing, w:object)
// and each paragraph end counts one.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace Microsoft.Office.Interop.Word
{
    public interface _Application
    {
        bool Visible { get; set; }
        Options Options { get; }
        Documents Documents { get; }
        Selection Selection { get; }
        void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public class ApplicationClass : _Application
    {
        internal _Document ActiveDocument;

        public ApplicationClass()
        {
            Options = new Options();
            Documents = new Documents(this);
            Selection = new Selection(this);
        }

        /// <summary>
        /// Only stored here, whereas setting Visible in Word shows or hides the application window.
        /// </summary>
        public bool Visible { get; set; }
        public Options Options { get; private set; }
        public Documents Documents { get; private set; }
        public Selection Selection { get; private set; }

        /// <summary>
        /// Only drops the open document and ignores all three arguments, whereas Word's Quit ends
        /// the application, saving or prompting according to SaveChanges.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            ActiveDocument = null;
        }
    }

    /// <summary>
    /// Each option here is a plain stored flag with no effect, whereas setting Word's Options
    /// changes how it checks spelling and grammar.
    /// </summary>
    public class Options
    {
        public bool CheckGrammarAsYouType { get; set; }
        public bool CheckGrammarWithSpelling { get; set; }
        public bool SuggestSpellingCorrections { get; set; }
        public bool ContextualSpeller { get; set; }
        public bool CheckSpellingAsYouType { get; set; }
        public bool RepeatWord { get; set; }
    }

    public class Documents
    {
        private readonly ApplicationClass app;

        internal Documents(ApplicationClass app)
        {
            this.app = app;
        }

        /// <summary>
        /// Reads FileName as a .docx zip package and ignores every other argument, so passwords,
        /// ReadOnly and conversion do nothing. It throws when word/document.xml, its relationships
        /// part or [Content_Types].xml is missing. The new document replaces the previous one as
        /// ActiveDocument instead of joining a collection of open documents as in Word.
        /// </summary>
        public _Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            app.ActiveDocument = new _Document(app, (string)FileName);
            return app.ActiveDocument;
        }
    }

    // what a Cut took: the bytes of its picture, their kind (file extension) and its size in points
    internal class Picture
    {
        public byte[] Bytes;
        public string Extension;
        public SizeF Size;
    }

    // one counted position: a character of Node (a w:t or m:t) at Offset, an object (Offset OBJECT) or a paragraph end
    internal class Atom
    {
        public const int OBJECT = -1;
        public const int PARAGRAPH_END = -2;
        public XmlElement Node;
        public int Offset;
    }

    public class _Document
    {
        internal const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal const string M = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        private const string PKG = "http://schemas.microsoft.com/office/2006/xmlPackage";
        private const string DOCUMENT = "word/document.xml";
        private const string RELS = "word/_rels/document.xml.rels";
        private const string TYPES = "[Content_Types].xml";
        private const string RUN = "<run xmlns:w=\"" + W + "\""
            + " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\""
            + " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\""
            + " xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\""
            + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:r><w:drawing>{0}</w:drawing></w:r></run>";
        private const string INLINE = "<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">{0}</wp:inline>";
        private const string ANCHOR = "<wp:anchor distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" simplePos=\"0\" relativeHeight=\"0\""
            + " behindDoc=\"0\" locked=\"0\" layoutInCell=\"1\" allowOverlap=\"1\"><wp:simplePos x=\"0\" y=\"0\"/>"
            + "<wp:positionH relativeFrom=\"column\"><wp:posOffset>{1}</wp:posOffset></wp:positionH>"
            + "<wp:positionV relativeFrom=\"paragraph\"><wp:posOffset>{2}</wp:posOffset></wp:positionV>{0}</wp:anchor>";
        private const string PICTURE = "<wp:extent cx=\"{0}\" cy=\"{1}\"/>{5}<wp:docPr id=\"{2}\" name=\"Picture {2}\"/><a:graphic>"
            + "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic><pic:nvPicPr>"
            + "<pic:cNvPr id=\"0\" name=\"{3}\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"{4}\"/>"
            + "<a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/>"
            + "<a:ext cx=\"{0}\" cy=\"{1}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic>"
            + "</a:graphicData></a:graphic>";

        private readonly ApplicationClass app;
        private readonly Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
        internal readonly XmlDocument xml;
        private readonly XmlDocument rels;
        private readonly XmlDocument types;
        internal readonly XmlNamespaceManager ns;
        private string undo;
        internal Picture cut;

        internal _Document(ApplicationClass app, string fileName)
        {
            this.app = app;
            using (ZipArchive zip = new ZipArchive(File.OpenRead(fileName)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    MemoryStream bytes = new MemoryStream();
                    using (Stream stream = entry.Open())
                        stream.CopyTo(bytes);
                    parts[entry.FullName] = bytes.ToArray();
                }
            }
            xml = Load(parts[DOCUMENT]);
            rels = Load(parts[RELS]);
            types = Load(parts[TYPES]);
            ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("w", W);
            ns.AddNamespace("m", M);
            ns.AddNamespace("wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
            ns.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
            ns.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            ns.AddNamespace("v", "urn:schemas-microsoft-com:vml");
            ns.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
            ns.AddNamespace("wps", "http://schemas.microsoft.com/office/word/2010/wordprocessingShape");
        }

        private static XmlDocument Load(byte[] bytes)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(new MemoryStream(bytes));
            return doc;
        }

        private static byte[] Bytes(XmlDocument doc)
        {
            MemoryStream stream = new MemoryStream();
            doc.Save(stream);
            return stream.ToArray();
        }

        internal Selection Selection { get { return app.Selection; } }

        private XmlElement Body { get { return (XmlElement)xml.SelectSingleNode("/w:document/w:body", ns); } }

        internal string Value(XmlNode context, string xPath)
        {
            XmlNode node = context.SelectSingleNode(xPath, ns);
            return null == node ? null : node.Value ?? node.InnerText;
        }

        internal List<Atom> Atoms()
        {
            List<Atom> atoms = new List<Atom>();
            Walk(Body, atoms);
            return atoms;
        }

        private static void Walk(XmlElement parent, List<Atom> atoms)
        {
            foreach (XmlElement child in parent.ChildNodes.OfType<XmlElement>())
            {
                if (child.LocalName == "t" && (child.NamespaceURI == W || child.NamespaceURI == M))
                {
                    for (int i = 0; i < child.InnerText.Length; i++)
                        atoms.Add(new Atom { Node = child, Offset = i });
                }
                else if (child.NamespaceURI == W && (child.LocalName == "drawing" || child.LocalName == "object"))
                {
                    atoms.Add(new Atom { Node = child, Offset = Atom.OBJECT });
                }
                else
                {
                    Walk(child, atoms);
                    if (child.NamespaceURI == W && child.LocalName == "p")
                        atoms.Add(new Atom { Node = child, Offset = Atom.PARAGRAPH_END });
                }
            }
        }

        private static bool Within(XmlNode node, XmlNode container)
        {
            for (; null != node; node = node.ParentNode)
            {
                if (node == container)
                    return true;
            }
            return false;
        }

        // the positions that a node's characters, objects and paragraph ends take
        internal Range Span(XmlNode node)
        {
            List<Atom> atoms = Atoms();
            return new Range(this, atoms.FindIndex(a => Within(a.Node, node)), atoms.FindLastIndex(a => Within(a.Node, node)) + 1);
        }

        internal IEnumerable<XmlElement> Objects(int start, int end, bool inline)
        {
            List<Atom> atoms = Atoms();
            for (int i = Math.Max(0, start); i < Math.Min(end, atoms.Count); i++)
            {
                if (Atom.OBJECT == atoms[i].Offset && inline == (null == atoms[i].Node.SelectSingleNode("wp:anchor", ns)))
                    yield return atoms[i].Node;
            }
        }

        internal XmlElement ParagraphAt(int position)
        {
            List<Atom> atoms = Atoms();
            XmlNode node = atoms[Math.Min(position, atoms.Count - 1)].Node;
            while (node.LocalName != "p" || node.NamespaceURI != W)
                node = node.ParentNode;
            return (XmlElement)node;
        }

        // the last part of a w:drawing's graphicData uri: picture, chart, diagram, lockedCanvas, wordprocessingShape ...
        internal string Kind(XmlElement drawing)
        {
            string uri = Value(drawing, "*/a:graphic/a:graphicData/@uri") ?? "";
            return uri.Substring(uri.LastIndexOf('/') + 1);
        }

        internal SizeF Size(XmlElement node)
        {
            XmlElement extent = (XmlElement)node.SelectSingleNode("*/wp:extent", ns);
            if (null != extent)
                return new SizeF(long.Parse(extent.GetAttribute("cx")) / 12700f, long.Parse(extent.GetAttribute("cy")) / 12700f);
            string style = Value(node, "v:shape/@style") ?? "";
            return new SizeF(Points(style, "width"), Points(style, "height"));
        }

        private static float Points(string style, string name)
        {
            Match match = Regex.Match(style, name + @":([\d.]+)pt");
            return match.Success ? float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        internal void Resize(XmlElement node, SizeF size)
        {
            foreach (XmlElement extent in node.SelectNodes("*/wp:extent | .//a:xfrm/a:ext", ns))
            {
                extent.SetAttribute("cx", ((long)(size.Width * 12700)).ToString());
                extent.SetAttribute("cy", ((long)(size.Height * 12700)).ToString());
            }
            XmlElement shape = (XmlElement)node.SelectSingleNode("v:shape", ns);
            if (null != shape)
            {
                string style = Regex.Replace(shape.GetAttribute("style"), @"width:[\d.]+pt", "width:" + size.Width.ToString(CultureInfo.InvariantCulture) + "pt");
                shape.SetAttribute("style", Regex.Replace(style, @"height:[\d.]+pt", "height:" + size.Height.ToString(CultureInfo.InvariantCulture) + "pt"));
            }
        }

        private string Target(string id)
        {
            return Value(rels, "/*/*[@Id='" + id + "']/@Target");
        }

        // the picture of a range: the image part of one picture or OLE object, else a PNG drawn of what it holds
        internal Picture Picture(int start, int end)
        {
            List<Atom> atoms = Atoms().Where((a, i) => i >= start && i < end).ToList();
            List<XmlElement> objects = atoms.Where(a => Atom.OBJECT == a.Offset).Select(a => a.Node).ToList();
            string text = string.Concat(atoms.Where(a => 0 <= a.Offset).Select(a => a.Node.InnerText[a.Offset]));
            string id = 1 == objects.Count && 0 == text.Length ? Value(objects[0], ".//a:blip/@r:embed | .//v:imagedata/@r:id") : null;
            if (null != id)
            {
                string target = Target(id);
                return new Picture { Bytes = parts["word/" + target], Extension = Path.GetExtension(target).TrimStart('.').ToLower(), Size = Size(objects[0]) };
            }
            return Draw(objects, text);
        }

        // black on white: the outline of each object's box with the text it holds (or its name), then the text
        private Picture Draw(List<XmlElement> objects, string text)
        {
            Font font = new Font(FontFamily.GenericSansSerif, 12f);
            List<SizeF> boxes = objects.Select(Size).ToList();
            SizeF textSize = TextRenderer.MeasureText(text, font);
            Bitmap bitmap = new Bitmap((int)(boxes.Sum(b => b.Width + 4) + textSize.Width) + 4,
                (int)Math.Max(boxes.Select(b => b.Height).DefaultIfEmpty(0).Max(), textSize.Height) + 4);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                float x = 2;
                for (int i = 0; i < objects.Count; i++)
                {
                    string label = (Value(objects[i], "*/a:graphic") ?? "").Trim();
                    if (0 == label.Length)
                        label = Value(objects[i], "*/wp:docPr/@name") ?? "";
                    graphics.DrawRectangle(Pens.Black, x, 2, boxes[i].Width - 1, boxes[i].Height - 1);
                    graphics.DrawString(label, font, Brushes.Black, new RectangleF(x, 2, boxes[i].Width, boxes[i].Height));
                    x += boxes[i].Width + 4;
                }
                graphics.DrawString(text, font, Brushes.Black, x, 2);
            }
            MemoryStream png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return new Picture { Bytes = png.ToArray(), Extension = "png", Size = bitmap.Size };
        }

        internal static Picture ReadPicture(string fileName)
        {
            Picture picture = new Picture { Bytes = File.ReadAllBytes(fileName), Extension = Path.GetExtension(fileName).TrimStart('.').ToLower() };
            using (Image image = Image.FromStream(new MemoryStream(picture.Bytes)))
                picture.Size = new SizeF(image.Width * 0.75f, image.Height * 0.75f);
            return picture;
        }

        internal void Cut(int start, int end)
        {
            cut = Picture(start, end);
            if ("emf" == cut.Extension)
                Clipboard.SetData(DataFormats.EnhancedMetafile, cut.Bytes);
            else if ("wmf" == cut.Extension)
                Clipboard.SetData(DataFormats.MetafilePict, cut.Bytes);
            else
                Clipboard.SetData(DataFormats.Bitmap, new Bitmap(new MemoryStream(cut.Bytes)));
            Delete(start, end);
        }

        // removes the characters and objects in the range, and then the runs, fields and equations left empty
        internal void Delete(int start, int end)
        {
            undo = xml.OuterXml;
            List<Atom> atoms = Atoms();
            List<XmlNode> touched = new List<XmlNode>();
            for (int i = Math.Min(end, atoms.Count) - 1; i >= start; i--)
            {
                Atom atom = atoms[i];
                if (Atom.PARAGRAPH_END == atom.Offset)
                    continue;
                for (XmlNode node = atom.Node.ParentNode; node.LocalName != "p" || node.NamespaceURI != W; node = node.ParentNode)
                    touched.Add(node);
                if (Atom.OBJECT == atom.Offset)
                    atom.Node.ParentNode.RemoveChild(atom.Node);
                else
                    atom.Node.InnerText = atom.Node.InnerText.Remove(atom.Offset, 1);
            }
            foreach (XmlNode node in touched)
            {
                if (null != node.ParentNode && null == node.SelectSingleNode(".//w:t[. != ''] | .//m:t[. != ''] | .//w:drawing | .//w:object", ns))
                    node.ParentNode.RemoveChild(node);
            }
            Selection.SetRange(start, start);
        }

        // puts the picture in as a new part and an inline (or floating) picture at the position; returns its w:drawing
        internal XmlElement Insert(int position, Picture picture, bool floating, float left, float top)
        {
            int n = 1;
            while (parts.ContainsKey("word/media/image" + n + "." + picture.Extension) || null != Target("rId" + n))
                n++;
            string name = "image" + n + "." + picture.Extension;
            parts["word/media/" + name] = picture.Bytes;
            XmlElement relation = rels.CreateElement("Relationship", rels.DocumentElement.NamespaceURI);
            relation.SetAttribute("Id", "rId" + n);
            relation.SetAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image");
            relation.SetAttribute("Target", "media/" + name);
            rels.DocumentElement.AppendChild(relation);
            if (null == types.SelectSingleNode("/*/*[@Extension='" + picture.Extension + "']"))
            {
                XmlElement type = types.CreateElement("Default", types.DocumentElement.NamespaceURI);
                type.SetAttribute("Extension", picture.Extension);
                type.SetAttribute("ContentType", "image/" + ("wmf" == picture.Extension || "emf" == picture.Extension ? "x-" : "") + picture.Extension);
                types.DocumentElement.PrependChild(type);
            }

            int id = 1 + xml.SelectNodes("//wp:docPr/@id", ns).Cast<XmlNode>().Select(a => int.Parse(a.Value)).DefaultIfEmpty(0).Max();
            string drawing = string.Format(PICTURE, (long)(picture.Size.Width * 12700), (long)(picture.Size.Height * 12700), id, name, "rId" + n,
                floating ? "<wp:wrapNone/>" : "");
            drawing = floating ? string.Format(ANCHOR, drawing, (long)(left * 12700), (long)(top * 12700)) : string.Format(INLINE, drawing);
            XmlDocument fragment = new XmlDocument();
            fragment.LoadXml(string.Format(RUN, drawing));
            XmlNode run = xml.ImportNode(fragment.DocumentElement.FirstChild, true);
            InsertRun(position, run);
            return (XmlElement)run.FirstChild;
        }

        internal void InsertRun(int position, XmlNode run)
        {
            List<Atom> atoms = Atoms();
            Atom at = atoms[Math.Min(position, atoms.Count - 1)];
            if (Atom.PARAGRAPH_END == at.Offset)
            {
                at.Node.AppendChild(run);
            }
            else
            {
                XmlNode node = at.Node;
                while (node.ParentNode.LocalName != "p" || node.ParentNode.NamespaceURI != W)
                    node = node.ParentNode;
                node.ParentNode.InsertBefore(run, node);
            }
        }

        private Dictionary<string, byte[]> Parts()
        {
            parts[DOCUMENT] = Bytes(xml);
            parts[RELS] = Bytes(rels);
            parts[TYPES] = Bytes(types);
            return parts;
        }

        // the package as Word's flat XML; with a range, its document part holds only the paragraphs the range touches
        internal string FlatXml(Range range)
        {
            XmlDocument flat = new XmlDocument();
            XmlElement package = flat.CreateElement("pkg", "package", PKG);
            flat.AppendChild(package);
            List<int> touched = new List<int>();
            if (null != range)
            {
                List<XmlNode> paragraphs = Body.ChildNodes.Cast<XmlNode>().ToList();
                List<Atom> atoms = Atoms();
                for (int i = range.Start; i < Math.Max(range.End, range.Start + 1) && i < atoms.Count; i++)
                    touched.Add(paragraphs.FindIndex(p => Within(atoms[i].Node, p)));
            }
            foreach (KeyValuePair<string, byte[]> part in Parts())
            {
                XmlElement element = flat.CreateElement("pkg", "part", PKG);
                XmlAttribute name = flat.CreateAttribute("pkg", "name", PKG);
                name.Value = "/" + part.Key;
                element.Attributes.Append(name);
                if (part.Key.EndsWith(".xml") || part.Key.EndsWith(".rels"))
                {
                    XmlDocument doc = Load(part.Value);
                    if (null != range && DOCUMENT == part.Key)
                    {
                        XmlNode body = doc.DocumentElement["body", W];
                        for (int i = body.ChildNodes.Count - 1; i >= 0; i--)
                        {
                            if (!touched.Contains(i))
                                body.RemoveChild(body.ChildNodes[i]);
                        }
                    }
                    element.AppendChild(flat.CreateElement("pkg", "xmlData", PKG)).AppendChild(flat.ImportNode(doc.DocumentElement, true));
                }
                else
                {
                    element.AppendChild(flat.CreateElement("pkg", "binaryData", PKG)).InnerText = Convert.ToBase64String(part.Value);
                }
                package.AppendChild(element);
            }
            return flat.OuterXml;
        }

        public string WordOpenXML { get { return FlatXml(null); } }

        public InlineShapes InlineShapes { get { return new InlineShapes(this, 0, int.MaxValue); } }

        public Shapes Shapes { get { return new Shapes(this); } }

        public Items<Field> Fields
        {
            // Lists only simple fields (w:fldSimple), whereas Word's Fields also holds complex
            // fields built from w:fldChar runs, which are absent here.
            get { return new Items<Field>(Body.SelectNodes(".//w:fldSimple", ns).Cast<XmlElement>().Select(e => new Field(this, e))); }
        }

        public Items<OMath> OMaths
        {
            get { return new Items<OMath>(Body.SelectNodes(".//m:oMath", ns).Cast<XmlElement>().Select(e => new OMath(this, e))); }
        }

        public Items<Paragraph> Paragraphs
        {
            get { return new Items<Paragraph>(Atoms().Where(a => Atom.PARAGRAPH_END == a.Offset).Select(a => new Paragraph(this, a.Node))); }
        }

        public PageSetup PageSetup
        {
            get { return new PageSetup(Body.SelectSingleNode("w:sectPr/w:pgSz", ns) as XmlElement); }
        }

        /// <summary>
        /// Always writes the parts back to FileName as a zip package and ignores FileFormat and
        /// every other argument, whereas Word's SaveAs converts to the format asked for, such as
        /// PDF or RTF.
        /// </summary>
        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            using (ZipArchive zip = new ZipArchive(File.Create((string)FileName), ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, byte[]> part in Parts())
                {
                    using (Stream stream = zip.CreateEntry(part.Key).Open())
                        stream.Write(part.Value, 0, part.Value.Length);
                }
            }
        }

        /// <summary>
        /// Only forgets the document and ignores SaveChanges, whereas Word's Close saves, discards
        /// or prompts according to it.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            app.ActiveDocument = null;
        }

        public void UndoClear()
        {
            undo = null;
        }

        // puts back what the last Cut or Delete since UndoClear removed
        public bool Undo(ref object Times)
        {
            if (null == undo)
                return false;
            xml.LoadXml(undo);
            undo = null;
            return true;
        }
    }
}
