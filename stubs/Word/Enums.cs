// Stand-in for Microsoft Word's interop assembly: the enumerations that WordProcessing names, nothing more.
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Members here are numbered 0, 1, 2 and so on in listed order, unlike Office, where
    /// msoShapeTypeMixed is -2, msoPicture is 13 and wdSelectionIP is 1; only the names match.
    /// </summary>
    public enum MsoShapeType
    {
        msoShapeTypeMixed,
        msoPicture,
        msoChart,
        msoSmartArt,
        msoCanvas,
        msoEmbeddedOLEObject,
        msoLinkedOLEObject,
        msoAutoShape,
        msoTextBox,
        msoLine
    }
}

namespace Microsoft.Office.Interop.Word
{
    public enum WdInlineShapeType
    {
        wdInlineShapeScriptAnchor,
        wdInlineShapePicture,
        wdInlineShapePictureBullet,
        wdInlineShapePictureHorizontalLine,
        wdInlineShapeLinkedPicture,
        wdInlineShapeLinkedPictureHorizontalLine,
        wdInlineShapeSmartArt,
        wdInlineShapeChart,
        wdInlineShapeEmbeddedOLEObject,
        wdInlineShapeLinkedOLEObject,
        wdInlineShapeOLEControlObject,
        wdInlineShapeDiagram,
        wdInlineShapeLockedCanvas
    }

    public enum WdFieldType
    {
        wdFieldEmpty,
        wdFieldFormula,
        wdFieldExpression
    }

    public enum WdSelectionType
    {
        wdSelectionIP,
        wdSelectionNormal,
        wdSelectionShape,
        wdSelectionInlineShape
    }

    // in the order of w:textAlignment's values: top, center, baseline, bottom, auto
    public enum WdBaselineAlignment
    {
        wdBaselineAlignTop,
        wdBaselineAlignCenter,
        wdBaselineAlignBaseline,
        wdBaselineAlignBottom,
        wdBaselineAlignAuto
    }

    public enum WdOLEPlacement
    {
        wdInLine,
        wdFloatOverText
    }

    public enum WdPasteDataType
    {
        wdPasteEnhancedMetafile,
        wdPasteMetafilePicture,
        wdPasteBitmap
    }

    public enum WdUnits
    {
        wdParagraph
    }
}
