// Stand-in for Microsoft Word: the objects that WordProcessing reaches through a document, each a view on
// word/document.xml that _Document (Document.cs) holds. Only the members that the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public class Items<T>
    {
        private readonly List<T> list;

        internal Items(IEnumerable<T> items)
        {
            list = items.ToList();
        }

        public int Count { get { return list.Count; } }

        public T this[int index] { get { return list[index - 1]; } }
    }

    // an object of the document: the element of word/document.xml that it stands for
    public abstract class Node
    {
        internal readonly _Document doc;
        internal readonly XmlElement node;

        internal Node(_Document doc, XmlElement node)
        {
            this.doc = doc;
            this.node = node;
        }
    }

    public class Range
    {
        private readonly _Document doc;

        internal Range(_Document doc, int start, int end)
        {
            this.doc = doc;
            Start = start;
            End = end;
        }

        public int Start { get; private set; }
        public int End { get; private set; }

        public object EnhMetaFileBits { get { return doc.Picture(Start, End).Bytes; } }

        public string WordOpenXML { get { return doc.FlatXml(this); } }

        public void Cut()
        {
            doc.Cut(Start, End);
        }

        internal void Select()
        {
            doc.Selection.SetRange(Start, End);
        }
    }

    public class InlineShapes : Items<InlineShape>
    {
        private readonly _Document doc;

        internal InlineShapes(_Document doc, int start, int end)
            : base(doc.Objects(start, end, true).Select(e => new InlineShape(doc, e)))
        {
            this.doc = doc;
        }

        // inserts the file as an inline picture at the selection
        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            // LinkToFile, SaveWithDocument and Range are ignored, so the picture is always
            // embedded at the selection. Word links the file when LinkToFile is true and places
            // the picture at Range when one is given.
            return new InlineShape(doc, doc.Insert(doc.Selection.Range.Start, _Document.ReadPicture(FileName), false, 0, 0));
        }
    }

    public class InlineShape : Node
    {
        internal InlineShape(_Document doc, XmlElement node)
            : base(doc, node)
        {
        }

        public WdInlineShapeType Type
        {
            get
            {
                if ("object" == node.LocalName)
                    return "Link" == doc.Value(node, "o:OLEObject/@Type") ? WdInlineShapeType.wdInlineShapeLinkedOLEObject : WdInlineShapeType.wdInlineShapeEmbeddedOLEObject;
                switch (doc.Kind(node))
                {
                    case "picture": return WdInlineShapeType.wdInlineShapePicture;
                    case "chart": return WdInlineShapeType.wdInlineShapeChart;
                    case "diagram": return WdInlineShapeType.wdInlineShapeSmartArt;
                    case "lockedCanvas": return WdInlineShapeType.wdInlineShapeLockedCanvas;
                    default: return WdInlineShapeType.wdInlineShapeScriptAnchor;
                }
            }
        }

        public float Width
        {
            get { return doc.Size(node).Width; }
            set { doc.Resize(node, new System.Drawing.SizeF(value, Height)); }
        }

        public float Height
        {
            get { return doc.Size(node).Height; }
            set { doc.Resize(node, new System.Drawing.SizeF(Width, value)); }
        }

        public OLEFormat OLEFormat { get { return new OLEFormat { ClassType = doc.Value(node, "o:OLEObject/@ProgID") }; } }

        public Range Range { get { return doc.Span(node); } }

        public void Select()
        {
            Range.Select();
        }
    }

    public class OLEFormat
    {
        public string ClassType { get; internal set; }
    }

    public class Shapes : Items<Shape>
    {
        private readonly _Document doc;

        internal Shapes(_Document doc)
            : base(doc.Objects(0, int.MaxValue, false).Select(e => new Shape(doc, e)))
        {
            this.doc = doc;
        }

        // inserts the file as a floating picture anchored at the start of Anchor
        public Shape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Left, ref object Top,
            ref object Width, ref object Height, ref object Anchor)
        {
            Picture picture = _Document.ReadPicture(FileName);
            picture.Size = new System.Drawing.SizeF(Convert.ToSingle(Width), Convert.ToSingle(Height));
            // LinkToFile and SaveWithDocument are ignored here, so the picture is always embedded,
            // while Word links the file when LinkToFile is true.
            return new Shape(doc, doc.Insert(((Range)Anchor).Start, picture, true, Convert.ToSingle(Left), Convert.ToSingle(Top)));
        }
    }

    public class Shape : Node
    {
        internal Shape(_Document doc, XmlElement node)
            : base(doc, node)
        {
        }

        public MsoShapeType Type
        {
            get
            {
                switch (doc.Kind(node))
                {
                    case "picture": return MsoShapeType.msoPicture;
                    case "chart": return MsoShapeType.msoChart;
                    case "diagram": return MsoShapeType.msoSmartArt;
                    case "wordprocessingCanvas": return MsoShapeType.msoCanvas;
                    case "wordprocessingShape":
                        if (null != node.SelectSingleNode(".//wps:txbx", doc.ns))
                            return MsoShapeType.msoTextBox;
                        return "line" == doc.Value(node, ".//a:prstGeom/@prst") ? MsoShapeType.msoLine : MsoShapeType.msoAutoShape;
                    default: return MsoShapeType.msoShapeTypeMixed;
                }
            }
        }

        public float Left { get { return long.Parse(doc.Value(node, "wp:anchor/wp:positionH/wp:posOffset") ?? "0") / 12700f; } }
        public float Top { get { return long.Parse(doc.Value(node, "wp:anchor/wp:positionV/wp:posOffset") ?? "0") / 12700f; } }
        public float Width { get { return doc.Size(node).Width; } }
        public float Height { get { return doc.Size(node).Height; } }
        public int ID { get { return int.Parse(doc.Value(node, "wp:anchor/wp:docPr/@id")); } }
        public string Name { get { return doc.Value(node, "wp:anchor/wp:docPr/@name"); } }

        public Range Anchor { get { return doc.Span(node); } }

        public void Select()
        {
            Anchor.Select();
            doc.Selection.shape = true;
        }
    }

    public class Field : Node
    {
        internal Field(_Document doc, XmlElement node)
            : base(doc, node)
        {
        }

        public WdFieldType Type
        {
            get
            {
                string instruction = node.GetAttribute("instr", _Document.W).Trim();
                if (instruction.StartsWith("="))
                    return WdFieldType.wdFieldFormula;
                // Only formula and EQ instructions are told apart, and any other field reports
                // wdFieldEmpty, where Word gives the field's own type.
                return instruction.StartsWith("EQ") ? WdFieldType.wdFieldExpression : WdFieldType.wdFieldEmpty;
            }
        }

        public void Select()
        {
            doc.Span(node).Select();
        }

        public void Cut()
        {
            doc.Span(node).Cut();
        }
    }

    public class OMath : Node
    {
        internal OMath(_Document doc, XmlElement node)
            : base(doc, node)
        {
        }

        public Range Range { get { return doc.Span(node); } }
    }

    public class Paragraph : Node
    {
        internal Paragraph(_Document doc, XmlElement node)
            : base(doc, node)
        {
            Format = new ParagraphFormat(doc, node);
        }

        public Range Range { get { return doc.Span(node); } }

        public ParagraphFormat Format { get; private set; }
    }

    public class PageSetup
    {
        internal PageSetup(XmlElement pageSize)
        {
            PageWidth = float.Parse(pageSize.GetAttribute("w", _Document.W)) / 20;
            PageHeight = float.Parse(pageSize.GetAttribute("h", _Document.W)) / 20;
        }

        public float PageWidth { get; private set; }
        public float PageHeight { get; private set; }
    }

    public class Selection
    {
        private readonly ApplicationClass app;
        private int start;
        private int end;
        internal bool shape;

        internal Selection(ApplicationClass app)
        {
            this.app = app;
        }

        private _Document doc { get { return app.ActiveDocument; } }

        public Range Range { get { return new Range(doc, start, end); } }

        public void SetRange(int Start, int End)
        {
            start = Start;
            end = End;
            shape = false;
        }

        public WdSelectionType Type
        {
            get
            {
                if (shape)
                    return WdSelectionType.wdSelectionShape;
                if (start == end)
                    return WdSelectionType.wdSelectionIP;
                if (end == start + 1 && 1 == doc.Objects(start, end, true).Count())
                    return WdSelectionType.wdSelectionInlineShape;
                return WdSelectionType.wdSelectionNormal;
            }
        }

        public InlineShapes InlineShapes { get { return new InlineShapes(doc, start, end); } }

        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(doc, doc.ParagraphAt(start)); } }

        public void Cut()
        {
            doc.Cut(start, end);
        }

        public void Delete(ref object Unit, ref object Count)
        {
            // Unit and Count are ignored, and only the span from start to end is removed. Word
            // deletes one character, or Count units, when the selection is collapsed.
            doc.Delete(start, end);
        }

        // inserts what the last Cut took as an inline picture at the selection, and leaves the selection just after it
        public void PasteSpecial(ref object IconIndex, ref object Link, object Placement, ref object DisplayAsIcon,
            object DataType, ref object IconFileName, ref object IconLabel)
        {
            // Placement and DataType are ignored, so the paste is always inline, while Word floats
            // it when Placement is wdFloatOverText.
            doc.Insert(start, doc.cut, false, 0, 0);
            SetRange(start + 1, start + 1);
        }

        public void PasteSpecial(ref object IconIndex, ref object Link, ref object Placement, ref object DisplayAsIcon,
            object DataType, ref object IconFileName, ref object IconLabel)
        {
            PasteSpecial(ref IconIndex, ref Link, Placement, ref DisplayAsIcon, DataType, ref IconFileName, ref IconLabel);
        }

        public void TypeText(string Text)
        {
            XmlElement run = doc.xml.CreateElement("w", "r", _Document.W);
            run.AppendChild(doc.xml.CreateElement("w", "t", _Document.W)).InnerText = Text;
            // The text goes in at start and any selected span stays, unlike Word, which by default
            // replaces a non-empty selection with the typed text.
            doc.InsertRun(start, run);
            SetRange(start + Text.Length, start + Text.Length);
        }

        // to the start of the paragraph before (MoveUp) or after (MoveDown) the one the selection is in
        public void MoveUp(ref object Unit, ref object Count, ref object Extend)
        {
            // Unit, Count and Extend are ignored: the move is always one paragraph and collapses
            // the selection, while Word moves by lines by default, Count times, and can extend the
            // selection.
            Move(-1);
        }

        public void MoveDown(ref object Unit, ref object Count, ref object Extend)
        {
            Move(1);
        }

        private void Move(int by)
        {
            Items<Paragraph> paragraphs = doc.Paragraphs;
            int index = 1;
            while (index < paragraphs.Count && paragraphs[index].Range.End <= start)
                index++;
            int position = paragraphs[Math.Max(1, Math.Min(index + by, paragraphs.Count))].Range.Start;
            SetRange(position, position);
        }
    }

    public class ParagraphFormat
    {
        private static readonly string[] alignments = { "top", "center", "baseline", "bottom", "auto" };
        private readonly _Document doc;
        private readonly XmlElement paragraph;

        internal ParagraphFormat(_Document doc, XmlElement paragraph)
        {
            this.doc = doc;
            this.paragraph = paragraph;
        }

        // w:textAlignment of the paragraph
        public WdBaselineAlignment BaseLineAlignment
        {
            get
            {
                int index = Array.IndexOf(alignments, doc.Value(paragraph, "w:pPr/w:textAlignment/@w:val"));
                return 0 > index ? WdBaselineAlignment.wdBaselineAlignAuto : (WdBaselineAlignment)index;
            }
            set
            {
                XmlDocument xml = paragraph.OwnerDocument;
                XmlElement properties = paragraph["pPr", _Document.W];
                if (null == properties)
                    properties = (XmlElement)paragraph.PrependChild(xml.CreateElement("w", "pPr", _Document.W));
                XmlElement alignment = properties["textAlignment", _Document.W];
                if (null == alignment)
                    alignment = (XmlElement)properties.InsertBefore(xml.CreateElement("w", "textAlignment", _Document.W),
                        properties.SelectSingleNode("w:rPr | w:sectPr | w:pPrChange", doc.ns));
                alignment.SetAttribute("val", _Document.W, alignments[(int)value]);
            }
        }

        /// <summary>
        /// These properties only hold what is assigned. Unlike Word, setting them changes nothing
        /// in the document, and reading them gives zero or null rather than the paragraph's
        /// formatting.
        /// </summary>
        public int AddSpaceBetweenFarEastAndAlpha { get; set; }
        public int AddSpaceBetweenFarEastAndDigit { get; set; }
        public int Alignment { get; set; }
        public int AutoAdjustRightIndent { get; set; }
        public object Borders { get; set; }
        public float CharacterUnitFirstLineIndent { get; set; }
        public float CharacterUnitLeftIndent { get; set; }
        public float CharacterUnitRightIndent { get; set; }
        public int DisableLineHeightGrid { get; set; }
        public int FarEastLineBreakControl { get; set; }
        public float FirstLineIndent { get; set; }
        public int HalfWidthPunctuationOnTopOfLine { get; set; }
        public int HangingPunctuation { get; set; }
        public int Hyphenation { get; set; }
        public int KeepTogether { get; set; }
        public int KeepWithNext { get; set; }
        public float LeftIndent { get; set; }
        public float LineSpacing { get; set; }
        public int LineSpacingRule { get; set; }
        public float LineUnitAfter { get; set; }
        public float LineUnitBefore { get; set; }
        public int MirrorIndents { get; set; }
        public int NoLineNumber { get; set; }
        public int OutlineLevel { get; set; }
        public int PageBreakBefore { get; set; }
        public int ReadingOrder { get; set; }
        public float RightIndent { get; set; }
        public float SpaceAfter { get; set; }
        public int SpaceAfterAuto { get; set; }
        public float SpaceBefore { get; set; }
        public int SpaceBeforeAuto { get; set; }
        public object TabStops { get; set; }
        public int TextboxTightWrap { get; set; }
        public int WidowControl { get; set; }
        public int WordWrap { get; set; }
    }
}
