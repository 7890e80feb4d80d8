/*
 * Walks the document's floating shapes from the highest index down to 1 and picks those to
 * convert: pictures whose anchor XML shows a WMF or EMF image, plus charts, SmartArt, canvases and
 * embedded or linked OLE objects. For each one it records the rounded position and size, selects
 * the shape, and hands the selection range to specialPasterShape. It then looks for the inline
 * shape beside that range and calls addShape with the old geometry. Failures are logged per shape
 * and the loop goes on, and processNeedGroupShape always runs afterwards. sortShapes separately
 * lists every shape's anchor range, type and rounded size, ordered by shapeInfoSort's own
 * comparison.
 */
using System;
using System.Collections.Generic;

using Office = Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

namespace WordProcessing
{
    partial class WordProcessing
    {
        private bool processShape(string outputDir)
        {
            // The count is read once, so the loop visits at most the indices that existed at the
            // start, whatever the calls inside add to the collection.
            int shapeCount = wordDoc.Shapes.Count;
            int selectStartPos = 0;
            int selectEndPos = 0;
            Shape shape = null;
            Shape newShape = null;
            bool bPaster = false;

            int shapeLeft = 0;
            int shapeTop = 0;
            int shapeWidth = 0;
            int shapeHeight = 0;
            Office.MsoShapeType shapeType = Office.MsoShapeType.msoPicture;
            IMAGETYPE imageType = IMAGETYPE.OTHER;
            msg = string.Format("processShape shapesCount = {0:D}", shapeCount);
            Log.notice(msg);
            for (int index = shapeCount; index > 0; index--)
            {
                try
                {
                    shape = wordDoc.Shapes[index];
                    if (null == shape)
                    {
                        msg = string.Format("processShape get shapeIndex = {0:D} failed!", index);
                        Log.error(msg);
                        continue;
                    }

                    shapeType = shape.Type;
                    // A picture goes on only when getImageType can read its anchor's WordOpenXML
                    // and reports WMF or EMF; a failed read counts the same as a raster image.
                    if (Office.MsoShapeType.msoPicture == shapeType)
                    {
                        if (!getImageType(shape.Anchor.WordOpenXML, "/wp:anchor", shape.ID.ToString(), shape.Name, ref imageType)
                            || (IMAGETYPE.WMF != imageType && IMAGETYPE.EMF != imageType))
                        {
                            msg = string.Format("processShape shapeIndex = {0:D} is not vector image, dont deal!", index);
                            Log.notice(msg);
                            continue;
                        }
                    }
                    else if (Office.MsoShapeType.msoChart != shapeType
                        && Office.MsoShapeType.msoSmartArt != shapeType
                        && Office.MsoShapeType.msoCanvas != shapeType
                        && Office.MsoShapeType.msoEmbeddedOLEObject != shapeType
                        && Office.MsoShapeType.msoLinkedOLEObject != shapeType)
                    {
                        // Apart from vector pictures, only chart, SmartArt, canvas and OLE shapes
                        // get past this branch.
                        msg = string.Format("processShape shapeIndex = {0:D} is not need deal type, dont deal!", index);
                        Log.notice(msg);
                        continue;
                    }

                    // Adding 0.5 before the cast rounds positive points to the nearest whole (72.5
                    // becomes 73, 72.4 becomes 72). Because the cast truncates toward zero, a
                    // negative value such as -3.7 becomes -3.
                    shapeLeft = (int)(shape.Left + 0.5);
                    shapeTop = (int)(shape.Top + 0.5);
                    shapeWidth = (int)(shape.Width + 0.5);
                    shapeHeight = (int)(shape.Height + 0.5);
                    // The selection's range is what specialPasterShape receives by ref and may
                    // move; the later SetRange calls work from the values it leaves.
                    shape.Select();
                    selectStartPos = wordApp.Selection.Range.Start;
                    selectEndPos = wordApp.Selection.Range.End;
                    bPaster = specialPasterShape(ref selectStartPos, ref selectEndPos);
                    if (bPaster)
                    {
                        // An empty range is widened one character backwards. When start = end = 0,
                        // start becomes -1 and is clamped, giving the range 0..1.
                        if (selectStartPos == selectEndPos)
                        {
                            selectStartPos = selectEndPos - 1;
                            if (selectStartPos < 0)
                            {
                                selectStartPos = 0;
                                selectEndPos = selectStartPos + 1;
                            }
                        }
                        // Three one-character ranges are tried in turn for the inline shape:
                        // start..start+1, then start+1..start+2, then start-1..start. A start of 0
                        // or less is raised to 1 so the last range is 0..1. If none holds an
                        // inline shape, addShape still runs with the last range selected.
                        wordApp.Selection.SetRange(selectStartPos, selectStartPos + 1);
                        if (wordApp.Selection.Type != WdSelectionType.wdSelectionInlineShape)
                        {
                            wordApp.Selection.SetRange(selectStartPos + 1, selectStartPos + 2);
                            if (wordApp.Selection.Type != WdSelectionType.wdSelectionInlineShape)
                            {
                                if (0 >= selectStartPos)
                                {
                                    selectStartPos = 1;
                                }
                                wordApp.Selection.SetRange(selectStartPos - 1, selectStartPos);
                            }
                        }
                        // addShape gets the original rounded left, top, width and height; a null
                        // result is logged as failure and nothing else is undone.
                        newShape = addShape(outputDir, shapeLeft, shapeTop, shapeWidth, shapeHeight, MARGINTYPE.ORIGIN, false);
                        if (null != newShape)
                        {
                            msg = string.Format("processShape shapeIndex = {0:D} success!", index);
                            Log.notice(msg);
                        }
                        else
                        {
                            msg = string.Format("processShape shapeIndex = {0:D} addShape failed!", index);
                            Log.error(msg);
                        }
                    }
                    else
                    {
                        msg = string.Format("processShape shapeIndex = {0:D} converttoimage failed!", index);
                        Log.error(msg);
                    }
                }
                catch (Exception e)
                {
                    // The catch is inside the loop, so an exception on one shape skips only that
                    // shape.
                    Log.error("processShape error, " + e.ToString());
                }
            }

            // This runs after every shape has been tried, and the method returns true whatever
            // happened to the individual shapes.
            processNeedGroupShape();
            return true;
        }

        private List<shapeInfoSort> sortShapes()
        {
            List<shapeInfoSort> allShapeInfos = new List<shapeInfoSort>();
            int shapeCount = wordDoc.Shapes.Count;
            Shape shape = null;
            for (int index = 1; index <= shapeCount; index++)
            {
                shape = wordDoc.Shapes[index];
                shapeInfoSort shapeInfo = new shapeInfoSort();
                // shapeID holds the 1-based position in wordDoc.Shapes at the time of this call,
                // not the shape's own ID property.
                shapeInfo.shapeID = index;
                shapeInfo.shapeStart = shape.Anchor.Start;
                shapeInfo.shapeEnd = shape.Anchor.End;
                shapeInfo.shapeType = shape.Type;
                shapeInfo.shapeWidth = (int)(shape.Width + 0.5);
                shapeInfo.shapeHeight = (int)(shape.Height + 0.5);
                allShapeInfos.Add(shapeInfo);
            }
            // The order comes from shapeInfoSort's own comparison; an exception from any shape
            // above leaves this method, as there is no catch here.
            allShapeInfos.Sort();
            return allShapeInfos;
        }
    }
}
