/*
 * Converts embedded objects in a Word document into flat pictures by driving a hidden Word
 * instance through COM interop, then saves the result as a .docx in the output directory. process
 * opens the file and runs passes over inline shapes, shapes, formula fields and OMath equations,
 * each walking its collection from the last item to the first. For each item, a specialPaster
 * method cuts it and pastes the clipboard back as a metafile or bitmap. The pass then re-selects
 * the pasted picture, and addInlineShape, through cutshape, renders its EMF bits, trims them,
 * saves a temporary GIF, deletes the selection, inserts the GIF and sizes it. All methods share
 * wordApp, wordDoc, the Word Selection and the system clipboard, so they only work while process
 * holds an open document. The image-type dictionary is built lazily on the first getImageType
 * call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Office = Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

using System.Xml;
using System.Reflection;


namespace WordProcessing
{
	partial class WordProcessing
	{
		/// <summary>
		/// Word automation instance created in process. Every other method reads or moves its
		/// Selection, so they only work between its creation and Quit.
		/// </summary>
		private _Application wordApp = null;
		/// <summary>
		/// Document opened by process. It stays null until Documents.Open succeeds, and every pass
		/// reads its collections.
		/// </summary>
		private _Document wordDoc = null;

		/// <summary>
		/// Scratch buffer for formatted log lines, overwritten before each use; no method reads a
		/// value left by another.
		/// </summary>
		private string msg = "";

		/// <summary>
		/// Classifies a media part by substrings of its target or part name; OTHER is used when
		/// none of the checked extensions appear.
		/// </summary>
		public enum IMAGETYPE
		{
			WMF,
			EMF,
			PNG,
			JPEG,
			OTHER
		};

		/// <summary>
		/// Chooses the margin that cutshape passes to Util.ImageTrim: CUT gives 0, MARGIN gives 1,
		/// and ORIGIN falls through to the default of 2.
		/// </summary>
		private enum MARGINTYPE
		{
			CUT,
			MARGIN,
			ORIGIN
		}

		/// <summary>
		/// Set once getImageType has run initImageDictionary. process resets it so each opened
		/// document is parsed afresh.
		/// </summary>
		private bool bInitImageDictionary;
		/// <summary>
		/// Maps a shape id (a wp:docPr id or a VML shape id) to the type of the media its
		/// relationship points at. initImageDictionary calls Clear on it, so process must create it
		/// first.
		/// </summary>
		private Dictionary<string, IMAGETYPE> imageDictionary;

		/// <summary>
		/// Leaves every field empty; nothing here is usable until process creates the Word instance
		/// and the dictionary.
		/// </summary>
		public WordProcessing()
		{
			wordApp = null;
			wordDoc = null;
			msg = "";
			bInitImageDictionary = false;
			imageDictionary = null;
		}

		/// <summary>
		/// The finalizer releases nothing; Word is closed, quit and killed inside process instead.
		/// </summary>
		~WordProcessing()
		{
		}

		/// <summary>
		/// Copies the listed paragraph format properties one by one from format onto the
		/// paragraph's own Format; properties not in the list keep the paragraph's values.
		/// </summary>
		private void formatParagraphProperty(ref Paragraph paragraph, ref ParagraphFormat format)
		{
			paragraph.Format.AddSpaceBetweenFarEastAndAlpha = format.AddSpaceBetweenFarEastAndAlpha;
			paragraph.Format.AddSpaceBetweenFarEastAndDigit = format.AddSpaceBetweenFarEastAndDigit;
			paragraph.Format.Alignment = format.Alignment;
			paragraph.Format.AutoAdjustRightIndent = format.AutoAdjustRightIndent;
			paragraph.Format.BaseLineAlignment = format.BaseLineAlignment;
			paragraph.Format.Borders = format.Borders;
			paragraph.Format.CharacterUnitFirstLineIndent = format.CharacterUnitFirstLineIndent;
			paragraph.Format.CharacterUnitLeftIndent = format.CharacterUnitLeftIndent;
			paragraph.Format.CharacterUnitRightIndent = format.CharacterUnitRightIndent;
			paragraph.Format.DisableLineHeightGrid = format.DisableLineHeightGrid;
			paragraph.Format.FarEastLineBreakControl = format.FarEastLineBreakControl;
			paragraph.Format.FirstLineIndent = format.FirstLineIndent;
			paragraph.Format.HalfWidthPunctuationOnTopOfLine = format.HalfWidthPunctuationOnTopOfLine;
			paragraph.Format.HangingPunctuation = format.HangingPunctuation;
			paragraph.Format.Hyphenation = format.Hyphenation;
			paragraph.Format.KeepTogether = format.KeepTogether;
			paragraph.Format.KeepWithNext = format.KeepWithNext;
			paragraph.Format.LeftIndent = format.LeftIndent;
			paragraph.Format.LineSpacing = format.LineSpacing;
			paragraph.Format.LineSpacingRule = format.LineSpacingRule;
			paragraph.Format.LineUnitAfter = format.LineUnitAfter;
			paragraph.Format.LineUnitBefore = format.LineUnitBefore;
			paragraph.Format.MirrorIndents = format.MirrorIndents;
			paragraph.Format.NoLineNumber = format.NoLineNumber;
			paragraph.Format.OutlineLevel = format.OutlineLevel;
			paragraph.Format.PageBreakBefore = format.PageBreakBefore;
			paragraph.Format.ReadingOrder = format.ReadingOrder;
			paragraph.Format.RightIndent = format.RightIndent;
			paragraph.Format.SpaceAfter = format.SpaceAfter;
			paragraph.Format.SpaceAfterAuto = format.SpaceAfterAuto;
			paragraph.Format.SpaceBefore = format.SpaceBefore;
			paragraph.Format.SpaceBeforeAuto = format.SpaceBeforeAuto;
			paragraph.Format.TabStops = format.TabStops;
			paragraph.Format.TextboxTightWrap = format.TextboxTightWrap;
			paragraph.Format.WidowControl = format.WidowControl;
			paragraph.Format.WordWrap = format.WordWrap;
		}

		/// <summary>
		/// Entry point for one file. It returns true only when Word started, the document opened,
		/// all four passes ran and SaveAs completed; any exception on the way returns false. The
		/// passes log their own per-item failures and do not affect the result.
		/// </summary>
		public bool process(string inputPath, string outputDir)
		{
			// The message filter is registered before the first COM call and revoked in the catch
			// block and before the final successful return.
			MessageFilter.Register();
			Log.notice("Word_Process begin WordProcessing, " + inputPath);

			//open file
			wordApp = new Microsoft.Office.Interop.Word.ApplicationClass();
			if (null == wordApp)
			{
				Log.error("new Word.Application failed!");
				return false;
			}
			// Runs the instance without a window and with grammar and spelling checks switched off
			// while the document is edited through the Selection.
			wordApp.Visible = false;
			//settting Options
			wordApp.Options.CheckGrammarAsYouType = false;
			wordApp.Options.CheckGrammarWithSpelling = false;
			wordApp.Options.SuggestSpellingCorrections = false;
			wordApp.Options.ContextualSpeller = false;
			wordApp.Options.CheckSpellingAsYouType = false;
			wordApp.Options.RepeatWord = false;

			//init
			bInitImageDictionary = false;
			// A fresh dictionary per document, filled lazily by getImageType through
			// initImageDictionary.
			imageDictionary = new Dictionary<string, IMAGETYPE>();

			object file = inputPath;
			// Missing.Value passed by ref tells interop to use Word's default for each optional
			// parameter of Open, SaveAs, Close and Quit.
			object nullobj = Missing.Value;
			try
			{
				wordDoc = wordApp.Documents.Open(ref file, ref nullobj, ref nullobj,
													ref nullobj, ref nullobj, ref nullobj,
													ref nullobj, ref nullobj, ref nullobj,
													ref nullobj, ref nullobj, ref nullobj,
													ref nullobj, ref nullobj, ref nullobj,
													ref nullobj);
				if (null == wordDoc)
				{
					Log.error("open document failed!");					
					return false;
				}

				//inputShape
				processinlineShape(outputDir);
				//no deal shape
				processShape(outputDir);
				//formula Field
				processField(outputDir);
				//inputOMath
				processOMath(outputDir);

				//save file
				string nameWithoutExt = Path.GetFileNameWithoutExtension(inputPath);
				nameWithoutExt += ".docx";
				object newFile = Path.Combine(outputDir, nameWithoutExt);
				wordDoc.SaveAs(ref newFile, ref nullobj, ref nullobj, 
									ref nullobj, ref nullobj, ref nullobj, 
									ref nullobj, ref nullobj, ref nullobj, 
									ref nullobj, ref nullobj, ref nullobj, 
									ref nullobj, ref nullobj, ref nullobj,
									ref nullobj);
				// Closes the document and quits Word; KillWordProcess then ends every process
				// named WINWORD, not only the one started here.
				wordDoc.Close(ref nullobj, ref nullobj, ref nullobj);
				wordApp.Quit(ref nullobj,ref nullobj,ref nullobj);

				KillWordProcess();
			}
			catch (Exception e)
			{
				Log.error("open document failed, " + e.ToString());
				wordApp.Quit(ref nullobj, ref nullobj, ref nullobj);
				KillWordProcess();
				MessageFilter.Revoke();
				return false;
			}

			Log.notice("Word_Process end WordProcessing, " + inputPath);
			MessageFilter.Revoke();
			return true;
		}

		/// <summary>
		/// Replaces formula and expression fields with pictures, from last to first. Other field
		/// types are logged and skipped, a failure with one field is logged and the loop moves on,
		/// and the method returns true in every case.
		/// </summary>
		private bool processField(string outputDir)
		{
			int fieldCount = wordDoc.Fields.Count;
			int selectStartPos = 0;
			int selectEndPos = 0;
			Field field = null;
			bool bPaster = false;

			// Width and height stay 0 for fields, so cutshape and addInlineShape size the new
			// picture from the trimmed rendering rather than from an original size.
			int shapeWidth = 0;
			int shapeHeight = 0;
			WdFieldType fieldType = WdFieldType.wdFieldFormula;
			InlineShape inlineShape = null;
			msg = string.Format("processField fieldsCount = {0:D}", fieldCount);
			Log.notice(msg);
			for (int index = fieldCount; index > 0; index--)
			{
				try
				{
					field = wordDoc.Fields[index];
					if (null == field)
					{
						msg = string.Format("processField get fieldsIndex = {0:D} failed!", index);
						Log.error(msg);
						continue;
					}

					fieldType = field.Type;
					if (WdFieldType.wdFieldFormula != fieldType && WdFieldType.wdFieldExpression != fieldType)
					{
						msg = string.Format("processField fieldsIndex = {0:D} is not Formula-field, dont deal.", index);
						Log.notice(msg);
						continue;
					}

					// Selects the field and reads the selection bounds. If the selection comes
					// back empty, it selects once more and re-reads before cutting.
					field.Select();
					selectStartPos = wordApp.Selection.Range.Start;
					selectEndPos = wordApp.Selection.Range.End;
					if (selectStartPos == selectEndPos)
					{
						field.Select();
						selectStartPos = wordApp.Selection.Range.Start;
						selectEndPos = wordApp.Selection.Range.End;
					}
					if (null != field)
					{
						// Cuts the field and pastes the clipboard as a picture. On success the two
						// positions hold the selection range after the paste, which may be
						// collapsed.
						bPaster = specialPasterField(ref field, ref selectStartPos, ref selectEndPos);
						if (bPaster)
						{
							// Finds the pasted picture from the returned range. A collapsed range
							// steps back one character, for example start = end = 120 becomes 119,
							// and an end of 0 becomes the range 0 to 1. Three one-character
							// windows are then tried in order: start to start+1, start+1 to
							// start+2, then start-1 to start, with start raised to 1 so the last
							// window never goes negative.
							if (selectStartPos == selectEndPos)
							{
								selectStartPos = selectEndPos - 1;
								if (selectStartPos < 0)
								{
									selectStartPos = 0;
									selectEndPos = selectStartPos + 1;
								}
							}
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
							// If none of the windows selected an inline shape, cutshape logs a
							// reselect failure and this returns null. Equations and fields use the
							// MARGIN trim and a transparent GIF.
							inlineShape = addInlineShape(outputDir, shapeWidth, shapeHeight, MARGINTYPE.MARGIN, true);
							if (null != inlineShape)
							{
								// Only an Auto baseline is switched to Center for the selection's
								// paragraph; an explicitly set alignment is left alone.
								if (WdBaselineAlignment.wdBaselineAlignAuto == wordApp.Selection.ParagraphFormat.BaseLineAlignment)
								{
									wordApp.Selection.ParagraphFormat.BaseLineAlignment = WdBaselineAlignment.wdBaselineAlignCenter;
								}
								msg = string.Format("processField fieldsIndex = {0:D} success!", index);
								Log.notice(msg);
							}
							else
							{
								msg = string.Format("processField fieldsIndex = {0:D} addInlineShape failed!", index);
								Log.error(msg);
							}
						}
						else
						{
							msg = string.Format("processField fieldsIndex = {0:D} converttoimage failed!", index);
							Log.error(msg);
						}
					}
					else
					{
						msg = string.Format("processField fieldsIndex = {0:D} is null!", index);
						Log.error(msg);
					}
				}
				catch (Exception e)
				{
					Log.error("processField error, " + e.ToString());
				}
			}
			return true;
		}

		/// <summary>
		/// Replaces charts, SmartArt, diagrams, locked canvases and OLE objects with flat pictures,
		/// from last to first. Ordinary and linked pictures are skipped silently, any other type is
		/// logged and skipped, and errors per shape are logged while the loop continues.
		/// </summary>
		private bool processinlineShape(string outputDir)
		{
			int shapeCount = wordDoc.InlineShapes.Count;
			int selectStartPos = 0;
			int selectEndPos = 0;
			InlineShape inlineShape = null;
			bool bPaster = false;

			int shapeWidth = 0;
			int shapeHeight = 0;
			WdInlineShapeType shapeType = WdInlineShapeType.wdInlineShapeSmartArt;
			MARGINTYPE marginType = MARGINTYPE.CUT;
			bool bTransparent = false;
			msg = string.Format("processinlineShape inlineShapesCount = {0:D}", shapeCount);
			Log.notice(msg);
			for (int index = shapeCount; index > 0 ; index--)
			{
				try
				{
					inlineShape = wordDoc.InlineShapes[index];
					if (null == inlineShape)
					{
						msg = string.Format("processInlineShape get inlineshapeIndex = {0:D} failed!", index);
						Log.error(msg);
						continue;
					}

					// Reset for each shape: plain objects use the CUT trim and an opaque GIF
					// unless the OLE branch below changes them.
					bTransparent = false;
					marginType = MARGINTYPE.CUT;

					shapeType = inlineShape.Type;
					if (WdInlineShapeType.wdInlineShapePicture == shapeType
						|| WdInlineShapeType.wdInlineShapePictureBullet == shapeType
						|| WdInlineShapeType.wdInlineShapePictureHorizontalLine == shapeType
						|| WdInlineShapeType.wdInlineShapeLinkedPicture == shapeType
						|| WdInlineShapeType.wdInlineShapeLinkedPictureHorizontalLine == shapeType)
					{
						continue;
					}
					if (WdInlineShapeType.wdInlineShapeSmartArt != shapeType 
						&& WdInlineShapeType.wdInlineShapeChart != shapeType
						&& WdInlineShapeType.wdInlineShapeEmbeddedOLEObject != shapeType
						&& WdInlineShapeType.wdInlineShapeLinkedOLEObject != shapeType
						&& WdInlineShapeType.wdInlineShapeOLEControlObject != shapeType
						&& WdInlineShapeType.wdInlineShapeDiagram != shapeType
						&& WdInlineShapeType.wdInlineShapeLockedCanvas != shapeType)
					{
						msg = string.Format("processinlineShape inlineShapeIndex = {0:D} is not need deal type, dont deal!", index);
						Log.notice(msg);
						continue;
					}

					inlineShape.Select();
					// Rounds the original size to whole points before replacing it, for example
					// 72.4 gives 72 and 72.5 gives 73.
					shapeWidth = (int)(inlineShape.Width + 0.5);
					shapeHeight = (int)(inlineShape.Height + 0.5);
					// Embedded OLE objects get the MARGIN trim. Those whose ClassType contains
					// Equation also get a transparent GIF, and the paragraph baseline is centred
					// while the object is still selected.
					if (WdInlineShapeType.wdInlineShapeEmbeddedOLEObject == shapeType)
					{
						//is ole
						if (inlineShape.OLEFormat.ClassType.Contains("Equation"))
						{
							//is OLE-equation
							bTransparent = true;
							if (WdBaselineAlignment.wdBaselineAlignAuto == wordApp.Selection.ParagraphFormat.BaseLineAlignment)
							{
								wordApp.Selection.ParagraphFormat.BaseLineAlignment = WdBaselineAlignment.wdBaselineAlignCenter;
							}
						}
						marginType = MARGINTYPE.MARGIN;
					}

					selectStartPos = wordApp.Selection.Range.Start;
					selectEndPos = wordApp.Selection.Range.End;
					if (selectStartPos == selectEndPos)
					{
						inlineShape.Select();
						selectStartPos = wordApp.Selection.Range.Start;
						selectEndPos = wordApp.Selection.Range.End;						
					}
					if (null != inlineShape)
					{
						// specialPasterInlineShape cuts the current Selection, not the shape
						// object, so the Select call above must still be in effect here.
						bPaster = specialPasterInlineShape(ref inlineShape, ref selectStartPos, ref selectEndPos);
						if (bPaster)
						{
							if (selectStartPos == selectEndPos)
							{
								selectStartPos = selectEndPos - 1;
								if (selectStartPos < 0)
								{
									selectStartPos = 0;
									selectEndPos = selectStartPos + 1;
								}
							}
							// The same three-window search as in processField locates the pasted
							// picture around the returned position.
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
							// The rounded original size goes to addInlineShape. When both values
							// are non-zero the replacement is given exactly that size; a zero
							// value makes it use the trimmed rendering's size.
							inlineShape = addInlineShape(outputDir, shapeWidth, shapeHeight, marginType, bTransparent);
							if (null != inlineShape)
							{
								msg = string.Format("processinlineShape inlineShapeIndex = {0:D} success!", index);
								Log.notice(msg);
							}
							else
							{
								msg = string.Format("processinlineShape inlineShapeIndex = {0:D} addInlineShape failed!", index);
								Log.error(msg);
							}
						}
						else
						{
							msg = string.Format("processinlineShape inlineShapeIndex = {0:D} converttoimage failed!", index);
							Log.error(msg);
						}
					}
					else
					{
						msg = string.Format("processinlineShape inlineShapeIndex = {0:D} is null!", index);
						Log.error(msg);
					}
				}
				catch (Exception e)
				{
					Log.error("processInlineShape error, " + e.ToString());
					continue;
				}
			}
			return true;
		}

		/// <summary>
		/// Replaces OMath equations with transparent pictures, from last to first, following the
		/// same cut, paste, relocate and redraw sequence as processField. Errors per equation are
		/// logged and the method returns true.
		/// </summary>
		private bool processOMath(string outputDir)
		{
			int oMathCount = wordDoc.OMaths.Count;
			int selectStartPos = 0;
			int selectEndPos = 0;
			OMath oMath = null;
			bool bPaster = false;

			int shapeWidth = 0;
			int shapeHeight = 0;
			InlineShape inlineShape = null;
			msg = string.Format("processOMath oMathCount = {0:D}", oMathCount);
			Log.notice(msg);
			for (int index = oMathCount; index > 0; index-- )
			{
				try
				{
					oMath = wordDoc.OMaths[index];
					if (null == oMath)
					{
						msg = string.Format("processOMath get oMathIndex = {0:D} failed!", index);
						Log.error(msg);
						continue;
					}

					// The selection is set to the equation's range so the paste in
					// specialPasterOMath lands where the equation was cut.
					wordApp.Selection.SetRange(oMath.Range.Start, oMath.Range.End);
					selectStartPos = wordApp.Selection.Range.Start;
					selectEndPos = wordApp.Selection.Range.End;
					if (selectStartPos == selectEndPos)
					{
						wordApp.Selection.SetRange(oMath.Range.Start, oMath.Range.End);
						selectStartPos = wordApp.Selection.Range.Start;
						selectEndPos = wordApp.Selection.Range.End;
					}
					if (null != oMath)
					{
						bPaster = specialPasterOMath(ref oMath, ref selectStartPos, ref selectEndPos);
						if (bPaster)
						{
							if (selectStartPos == selectEndPos)
							{
								selectStartPos = selectEndPos - 1;
								if (selectStartPos < 0)
								{
									selectStartPos = 0;
									selectEndPos = selectStartPos + 1;
								}
							}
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
							// Size 0 makes cutshape derive the picture size from the rendered
							// equation, with the MARGIN trim and a transparent background.
							inlineShape = addInlineShape(outputDir, shapeWidth, shapeHeight, MARGINTYPE.MARGIN, true);
							if (null != inlineShape)
							{
								if (WdBaselineAlignment.wdBaselineAlignAuto == wordApp.Selection.ParagraphFormat.BaseLineAlignment)
								{
									wordApp.Selection.ParagraphFormat.BaseLineAlignment = WdBaselineAlignment.wdBaselineAlignCenter;
								}
								msg = string.Format("processOMath oMathIndex = {0:D} success!", index);
								Log.notice(msg);
							}
							else
							{
								msg = string.Format("processOMath oMathIndex = {0:D} addInlineShape failed!", index);
								Log.error(msg);
							}
						}
						else
						{
							msg = string.Format("processOMath oMathIndex = {0:D} converttoimage failed!", index);
							Log.error(msg);
						}
					}
					else
					{
						msg = string.Format("processOMath oMathIndex = {0:D} is null!", index);
						Log.error(msg);
					}
				}
				catch (Exception e)
				{
					Log.error("processOMath error, " + e.ToString());
				}
			}
			return true;
		}

		/// <summary>
		/// Turns every paragraph into a metafile picture in document order, using the paragraph
		/// count read before the loop starts.
		/// </summary>
		private bool processParagraph(string outputDir)
		{
			int paragraphCount = wordDoc.Paragraphs.Count;
			Paragraph paragraph = null;
			for (int i = 1; i <= paragraphCount; i++)
			{
				paragraph = wordDoc.Paragraphs[i];

				specialPasterParagraph(ref paragraph, i, paragraphCount);
			}
			return true;
		}

		/// <summary>
		/// Cuts a field and pastes it back as a picture at the current selection. It returns false
		/// for a null field, when the clipboard holds no picture format, or on any exception; in
		/// each of these cases it undoes the cut and clears the clipboard.
		/// </summary>
		private bool specialPasterField(ref Field field, ref int selectStartPos, ref int selectEndPos)
		{
			if (null == field)
			{
				return false;
			}
			try
			{
				// Clearing the undo history first means that if Cut itself throws, the Undo in the
				// catch block has nothing earlier to revert.
				wordDoc.UndoClear();
				field.Cut();

				object nullobj = Missing.Value;
				// Formats are tried in order of preference: enhanced metafile, then metafile
				// picture, then bitmap. If none is present, the cut is undone so the field is
				// restored.
				if (Clipboard.ContainsData(DataFormats.EnhancedMetafile))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteEnhancedMetafile, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.MetafilePict))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteMetafilePicture, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.Bitmap))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteBitmap, ref nullobj,
													ref nullobj);
				}
				else
				{
					wordDoc.Undo(ref nullobj);
					Clipboard.Clear();
					return false;
				}

				// The returned range is the selection after the paste and can be collapsed;
				// callers handle start == end by probing the characters around it.
				selectStartPos = wordApp.Selection.Range.Start;
				selectEndPos = wordApp.Selection.Range.End;
				Clipboard.Clear();
			}
			catch (Exception e)
			{
				Log.warning("specialPasterField warning, " + e.ToString() + " may be not support PasteSpecial, just do select undo");
				object nullobj = Missing.Value;
				wordDoc.Undo(ref nullobj);
				Clipboard.Clear();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Cuts whatever is currently selected, collapses the selection to selectStartPos and
		/// pastes the clipboard there as a picture. The caller must therefore pass the start of the
		/// selected range, and on success both positions are overwritten with the pasted range.
		/// </summary>
		private bool specialPasterShape(ref int selectStartPos, ref int selectEndPos)
		{
			try
			{
				wordDoc.UndoClear();
				wordApp.Selection.Cut();
				wordApp.Selection.SetRange(selectStartPos, selectStartPos);

				object nullobj = Missing.Value;
				if(Clipboard.ContainsData(DataFormats.EnhancedMetafile))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteEnhancedMetafile, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.MetafilePict))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteMetafilePicture, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.Bitmap))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteBitmap, ref nullobj,
													ref nullobj);
				}
				else
				{
					wordDoc.Undo(ref nullobj);
					Clipboard.Clear();
					return false;
				}

				selectStartPos = wordApp.Selection.Range.Start;
				selectEndPos = wordApp.Selection.Range.End;
				Clipboard.Clear();
			}
			catch (Exception e)
			{
				Log.warning("specialPasterShape warning, " + e.ToString() + " may be not support PasteSpecial, just do select undo");
				object nullobj = Missing.Value;
				wordDoc.Undo(ref nullobj);
				Clipboard.Clear();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same cut-and-paste as specialPasterField, except that the equation's Range is cut and
		/// the paste goes to the selection that processOMath set to that range.
		/// </summary>
		private bool specialPasterOMath(ref OMath oMath, ref int selectStartPos, ref int selectEndPos)
		{
			if (null == oMath)
			{
				return false;
			}
			try
			{
				wordDoc.UndoClear();
				oMath.Range.Cut();

				object nullobj = Missing.Value;
				if (Clipboard.ContainsData(DataFormats.EnhancedMetafile))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteEnhancedMetafile, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.MetafilePict))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteMetafilePicture, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.Bitmap))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteBitmap, ref nullobj,
													ref nullobj);
				}
				else
				{
					wordDoc.Undo(ref nullobj);
					Clipboard.Clear();
					return false;
				}

				selectStartPos = wordApp.Selection.Range.Start;
				selectEndPos = wordApp.Selection.Range.End;
				Clipboard.Clear();
			}
			catch (Exception e)
			{
				Log.warning("specialPasterOMath warning, " + e.ToString() + " may be not support PasteSpecial, just do select undo");
				object nullobj = Missing.Value;
				wordDoc.Undo(ref nullobj);
				Clipboard.Clear();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Cuts the current Selection rather than the shape itself; the shape argument is only
		/// checked for null. The paste order and the undo on failure match specialPasterField.
		/// </summary>
		private bool specialPasterInlineShape(ref InlineShape inlineShape, ref int selectStartPos, ref int selectEndPos)
		{
			if (null == inlineShape)
			{
				return false;
			}
			try
			{
				wordDoc.UndoClear();
				wordApp.Selection.Cut();

				object nullobj = Missing.Value;
				if (Clipboard.ContainsData(DataFormats.EnhancedMetafile))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteEnhancedMetafile, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.MetafilePict))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteMetafilePicture, ref nullobj,
													ref nullobj);
				}
				else if (Clipboard.ContainsData(DataFormats.Bitmap))
				{
					wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
													WdOLEPlacement.wdInLine, ref nullobj,
													WdPasteDataType.wdPasteBitmap, ref nullobj,
													ref nullobj);
				}
				else
				{
					wordDoc.Undo(ref nullobj);
					Clipboard.Clear();
					return false;
				}

				selectStartPos = wordApp.Selection.Range.Start;
				selectEndPos = wordApp.Selection.Range.End;
				Clipboard.Clear();
			}
			catch (Exception e)
			{
				Log.warning("specialPasterInlineShape warning, " + e.ToString() + " may be not support PasteSpecial, just do select undo");
				object nullobj = Missing.Value;
				wordDoc.Undo(ref nullobj);
				Clipboard.Clear();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Cuts the paragraph, types a new paragraph mark at the selection, moves up one paragraph
		/// unless this is the last paragraph, pastes the clipboard as an enhanced metafile, then
		/// moves down one paragraph. It has no try block and does not check the clipboard format
		/// first, so any COM error propagates to the caller.
		/// </summary>
		private bool specialPasterParagraph(ref Paragraph paragraph, int index, int paragraphCount)
		{
			paragraph.Range.Cut();
			wordApp.Selection.TypeText("\r");

			object nullobj = Missing.Value;
			object wdUnitParagraphObj = WdUnits.wdParagraph;
			if (index != paragraphCount)
			{
				wordApp.Selection.MoveUp(ref wdUnitParagraphObj, ref nullobj, ref nullobj);
			}
			wordApp.Selection.PasteSpecial(ref nullobj, ref nullobj,
											ref nullobj, ref nullobj,
											WdPasteDataType.wdPasteEnhancedMetafile, ref nullobj,
											ref nullobj);
			Clipboard.Clear();
			wordApp.Selection.MoveDown(ref wdUnitParagraphObj, ref nullobj, ref nullobj);

			return true;
		}

		/// <summary>
		/// Turns the selected inline picture into a trimmed GIF file. The selection must be exactly
		/// one inline shape. It sets newImagePath, needStretch and the trimmed width and height;
		/// changes made here to shapeWidth and shapeHeight are not seen by the caller. If trimming
		/// fails on both attempts it logs the failure and still returns true, leaving newImagePath
		/// as it was passed in.
		/// </summary>
		private bool cutshape(string outputDir, int shapeWidth, int shapeHeight, MARGINTYPE marginType, bool transparent,
								ref string newImagePath, ref bool needStretch, ref int width, ref int height)
		{
			if (wordApp.Selection.Type != WdSelectionType.wdSelectionInlineShape)
			{
				msg = string.Format("cutshape reselect shape fail!");
				Log.error(msg);
				return false;
			}
			InlineShape inlineShape = wordApp.Selection.InlineShapes[1];
			if (null == inlineShape)
			{
				msg = string.Format("cutshape get reselect shape fail!");
				Log.error(msg);
				return false;
			}

			needStretch = false;
			// With no size from the caller, the size comes from the picture: the rounded height
			// minus 4, and a width that keeps the aspect ratio. For example, 40.3 by 20.2 points
			// gives height 16 and width (int)(40.3*16/20.2 + 0.5) = 32. A height that rounds below
			// 4 keeps its unreduced rounded size.
			if (0 == shapeWidth || 0 == shapeHeight)
			{
				//not need resize
				if (0 < inlineShape.Height && 0 < inlineShape.Width)
				{
					shapeHeight = (int)(inlineShape.Height + 0.5) - 4;
					if (0 > shapeHeight)
					{
						shapeHeight = (int)(inlineShape.Height + 0.5);
						shapeWidth = (int)(inlineShape.Width + 0.5);
					}
					else
					{
						shapeWidth = (int)(inlineShape.Width * shapeHeight / inlineShape.Height + 0.5);
					}
					needStretch = true; 
				}
			}

			// The EMF bytes of the selected picture's range are the source for all rendering
			// below.
			byte[] shapeBytes = (byte[])inlineShape.Range.EnhMetaFileBits;
			if (null == shapeBytes)
			{
				Log.error("cutshape get EnhMetaFileBits failed!");
				return false;
			}
			width = 0;
			height = 0;
			int retryCount = 0;
			bool finishCutImage = false;
			// The margin starts at 2 for ORIGIN and is lowered to 0 for CUT or 1 for MARGIN.
			int dwMargin = 2;
			if (marginType == MARGINTYPE.CUT)
			{
				dwMargin = 0;
			}
			else if (marginType == MARGINTYPE.MARGIN)
			{
				dwMargin = 1;
			}

			Bitmap imageToSave = null;
			// With a positive size, Util.ConvertVectorToPng renders at twice the point size for a
			// sharper result. If that fails, or no size is known, the EMF bytes are decoded
			// directly into a Bitmap.
			if (0 < shapeWidth && 0 < shapeHeight)
			{
				if (!Util.ConvertVectorToPng(ref shapeBytes, ref imageToSave, 2 * shapeWidth, 2 * shapeHeight, outputDir))
				{
					imageToSave = new Bitmap(new MemoryStream(shapeBytes));
				}
			}
			else
			{
				imageToSave = new Bitmap(new MemoryStream(shapeBytes));
			}
			if (null == imageToSave)
			{
				return false;
			}
			try
			{
				do
				{
					Bitmap saveImage = null;
					width = 0;
					height = 0;
					// ImageTrim is called at most twice with the same inputs; the first success
					// writes the GIF and leaves the loop.
					if (Util.ImageTrim(imageToSave, ref saveImage, ref width, ref height, dwMargin))
					{
						// Undoes the double-size rendering with integer division plus one, for
						// example a 181 by 91 pixel trim gives 91 by 46.
						width = width / 2 + 1;
						height = height / 2 + 1;
						object nullobj = Missing.Value;
						// Deletes the pasted picture still held by the selection, so the caller's
						// AddPicture inserts the GIF at the same spot.
						wordApp.Selection.Delete(ref nullobj, ref nullobj);

						// An opaque image is saved straight to a new GUID-named GIF. A transparent
						// one is first saved to a second GUID file, which
						// Util.ConvertTransparancyGif converts into newImagePath before the
						// temporary file is deleted.
						if (!transparent)
						{
							//save gif
							newImagePath = Path.Combine(outputDir, Guid.NewGuid() + ".gif");
							saveImage.Save(newImagePath, System.Drawing.Imaging.ImageFormat.Gif);
							saveImage.Dispose();
						}
						else
						{
							//save gif
							newImagePath = Path.Combine(outputDir, Guid.NewGuid() + ".gif");
							string tempImage = Path.Combine(outputDir, Guid.NewGuid() + ".gif");
							saveImage.Save(tempImage, System.Drawing.Imaging.ImageFormat.Gif);
							saveImage.Dispose();

							//convert transparent
							if (File.Exists(tempImage))
							{
								Util.ConvertTransparancyGif(tempImage, newImagePath);
								File.Delete(tempImage);
							}
						}
						finishCutImage = true;
						break;
					}

					retryCount++;
				} while (retryCount < 2);

				if (!finishCutImage)
				{
					Log.error("cutshape ImageTrim failed!");
				}
			}
			catch (Exception e)
			{
				Log.error("convertEMForWMF2PNG failed, " + e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs cutshape and inserts the resulting GIF as an embedded, unlinked inline picture at
		/// the selection, then sizes it and deletes the temporary file. It returns null when
		/// cutshape fails or AddPicture returns null.
		/// </summary>
		private InlineShape addInlineShape(string outputDir, int shapeWidth, int shapeHeight, MARGINTYPE marginType, bool transparent)
		{
			string newImagePath = "";
			bool needStretch = false;
			int width = 0;
			int height = 0;
			InlineShape inlineShape = null;

			if (cutshape(outputDir, shapeWidth, shapeHeight, marginType, transparent, ref newImagePath, ref needStretch, ref width, ref height))
			{
				object linkToFile = false;
				object saveWithDocument = true;
				object nullobj = Missing.Value;
				inlineShape = wordApp.Selection.InlineShapes.AddPicture(newImagePath, ref linkToFile, ref saveWithDocument, ref nullobj);
				if (null != inlineShape)
				{
					// A zero width or height from the caller means the trimmed size from cutshape
					// is used as is.
					if (0 == shapeWidth || 0 == shapeHeight)
					{
						//not need resize
						inlineShape.Width = width;
						inlineShape.Height = height;
					}
					else if (true == needStretch)
					{
						int shapeWidthBestFit = (shapeHeight * width) / height;
						if (1 > shapeWidthBestFit)
						{
							inlineShape.Width = 1;
						}
						else
						{
							inlineShape.Width = shapeWidthBestFit;
						}
						inlineShape.Height = shapeHeight;
					}
					else
					{
						//set the same with origin shape
						inlineShape.Width = shapeWidth;
						inlineShape.Height = shapeHeight;
					}
				}
				else
				{
					Log.error("cutshape AddPicture failed!");
				}

				//delete temp image
				if (File.Exists(newImagePath))
				{
					File.Delete(newImagePath);
				}
			}
			return inlineShape;
		}

		/// <summary>
		/// Like addInlineShape, but it adds a floating picture at shapeLeft and shapeTop, anchored
		/// to the selection's range as it was before cutshape deleted the selection. It returns
		/// null when cutshape fails.
		/// </summary>
		private Shape addShape(string outputDir, int shapeLeft, int shapeTop, int shapeWidth, int shapeHeight, MARGINTYPE marginType, bool transparent)
		{
			object nullobj = Missing.Value;
			string newImagePath = "";
			bool needStretch = false;
			int width = 0;
			int height = 0;
			Shape returnShape = null;
			Range range = wordApp.Selection.Range;

			// A height of 0 or less is raised to 1 before cutshape and the size arithmetic below.
			if (0 >= shapeHeight)
			{
				shapeHeight = 1;
			}
			if (cutshape(outputDir, shapeWidth, shapeHeight, marginType, transparent, ref newImagePath, ref needStretch, ref width, ref height))
			{
				// A stretched picture keeps the requested height and scales the width to the
				// trimmed aspect ratio. For example, height 30 with a 91 by 46 trim gives a width
				// of 30*91/46 = 59; a result of 0 becomes 1.
				if (needStretch)
				{
					int shapeWidthBestFit = (shapeHeight * width) / height;
					if (0 >= shapeWidthBestFit)
					{
						width = 1;
					}
					else
					{
						width = shapeWidthBestFit;
					}

					height = shapeHeight;
				}
				else if (0 < shapeWidth && 0 < shapeHeight)
				{
					//set the same with origin shape
					width = shapeWidth;
					height = shapeHeight;
				}
				object left = shapeLeft;
				object top = shapeTop;
				object anchor = range;
				object width1 = width;
				object height1 = height;
				returnShape = wordDoc.Shapes.AddPicture(newImagePath, ref nullobj, ref nullobj
						, ref left, ref top, ref width1, ref height1, ref anchor);

				//delete temp image
				if (File.Exists(newImagePath))
				{
					File.Delete(newImagePath);
				}
			}
			return returnShape;
		}

		/// <summary>
		/// Builds imageDictionary from the whole document's flat OpenXML package. First it maps
		/// each relationship Id whose Target contains media/ to an image type; then it maps shape
		/// ids to those types through constuctimageDictionary for four node paths. An exception is
		/// logged and leaves the dictionary with whatever was added before it.
		/// </summary>
		private void initImageDictionary()
		{
			try
			{
				imageDictionary.Clear();
				Dictionary<string, IMAGETYPE> relationDictionary = new Dictionary<string, IMAGETYPE>();
				XmlDocument doc = new XmlDocument();
				// A null XmlResolver stops the XML parser from fetching any external resources
				// while loading.
				doc.XmlResolver = null;
				doc.LoadXml(wordDoc.WordOpenXML);
				XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(doc.NameTable);
				nameSpaceManager.AddNamespace("ve", @"http://schemas.openxmlformats.org/markup-compatibility/2006");
				nameSpaceManager.AddNamespace("r", @"http://schemas.openxmlformats.org/officeDocument/2006/relationships");
				nameSpaceManager.AddNamespace("m", @"http://schemas.openxmlformats.org/officeDocument/2006/math");
				nameSpaceManager.AddNamespace("wp", @"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
				nameSpaceManager.AddNamespace("w", @"http://schemas.openxmlformats.org/wordprocessingml/2006/main");
				nameSpaceManager.AddNamespace("wne", @"http://schemas.microsoft.com/office/word/2006/wordml");
				nameSpaceManager.AddNamespace("pkg", @"http://schemas.microsoft.com/office/2006/xmlPackage");
				nameSpaceManager.AddNamespace("a", @"http://schemas.openxmlformats.org/drawingml/2006/main");
				nameSpaceManager.AddNamespace("pic", @"http://schemas.openxmlformats.org/drawingml/2006/picture");
				nameSpaceManager.AddNamespace("Relationships", @"http://schemas.openxmlformats.org/package/2006/relationships");
				nameSpaceManager.AddNamespace("v", @"urn:schemas-microsoft-com:vml");

				//according .rels all type image
				string xPath = "/pkg:package/pkg:part/pkg:xmlData";
				XmlNodeList nodeList = doc.SelectNodes(xPath, nameSpaceManager);
				XmlNode node = null;
				XmlNodeList childList = null;
				XmlNode childNode = null;
				XmlNodeList relationshipList = null;
				XmlNode relationshipNode = null;
				XmlAttribute Idattribute = null;
				XmlAttribute Targetattribute = null;
				IMAGETYPE imageType = IMAGETYPE.OTHER;
				// Walks every part's xmlData looking for an unprefixed Relationships element,
				// whose children are the individual relationship entries.
				for (int i = 0; i < nodeList.Count; i++)
				{
					node = nodeList[i];
					if (null == node || node.HasChildNodes == false)
					{
						continue;
					}
					childList = node.ChildNodes;
					for (int j = 0; j < childList.Count; j++)
					{
						childNode = childList[j];
						if (null == childNode || childNode.Name != "Relationships" || childNode.HasChildNodes == false)
						{
							continue;
						}
						relationshipList = childNode.ChildNodes;
						for (int k = 0; k < relationshipList.Count; k++)
						{
							relationshipNode = relationshipList[k];
							if (null == relationshipNode)
							{
								continue;
							}
							// Entries without an Id, or whose Target does not contain media/, are
							// not images and are skipped.
							Idattribute = relationshipNode.Attributes["Id"];
							if (null == Idattribute)
							{
								continue;
							}
							Targetattribute = relationshipNode.Attributes["Target"];
							if (null == Targetattribute || false == Targetattribute.Value.Contains("media/"))
							{
								continue;
							}
							//is media
							imageType = IMAGETYPE.OTHER;
							// The first substring that matches wins, tested against the whole
							// target. For example, media/image1.wmf gives WMF, media/image2.jpg
							// gives JPEG and media/image3.gif gives OTHER.
							if (Targetattribute.Value.Contains("wmf"))
							{
								imageType = IMAGETYPE.WMF;
							}
							else if (Targetattribute.Value.Contains("emf"))
							{
								imageType = IMAGETYPE.EMF;
							}
							else if (Targetattribute.Value.Contains("png"))
							{
								imageType = IMAGETYPE.PNG;
							}
							else if (Targetattribute.Value.Contains("jpeg") || Targetattribute.Value.Contains("jpg"))
							{
								imageType = IMAGETYPE.JPEG;
							}

							// Add throws on an Id seen in an earlier relationship part, and the
							// catch below then ends the whole build.
							relationDictionary.Add(Idattribute.Value, imageType);
						}
					}
				}
				// Without any media relationships there is nothing to map, and imageDictionary
				// stays empty.
				if (0 >= relationDictionary.Count)
				{
					return;
				}

				//parse InlineShape Node, find <r:id>
				xPath = "/pkg:package/pkg:part/pkg:xmlData/w:document/w:body/w:p/w:r/w:drawing/wp:inline";
				constuctimageDictionary(ref doc, xPath, ref nameSpaceManager, ref relationDictionary);

				//parse AnchorShape Node, find <r:id>
				xPath = "/pkg:package/pkg:part/pkg:xmlData/w:document/w:body/w:p/w:r/w:drawing/wp:anchor";
				constuctimageDictionary(ref doc, xPath, ref nameSpaceManager, ref relationDictionary);

				//parse oleShape Node, find <r:id>
				xPath = "/pkg:package/pkg:part/pkg:xmlData/w:document/w:body/w:p/w:r/w:object/v:shape";
				constuctimageDictionary(ref doc, xPath, ref nameSpaceManager, ref relationDictionary);

				//parse pictShape Node, find <r:id>
				xPath = "/pkg:package/pkg:part/pkg:xmlData/w:document/w:body/w:p/w:r/w:pict/v:shape";
				constuctimageDictionary(ref doc, xPath, ref nameSpaceManager, ref relationDictionary);
			}
			catch (Exception e)
			{
				Log.error("initImageDictionary failed, " + e.ToString());
			}
		}

		/// <summary>
		/// Adds shape-id-to-type entries for the nodes matched by xPath. A VML v:shape is keyed by
		/// its own id with the type taken from v:imagedata r:id. An inline or anchor node is keyed
		/// by its wp:docPr id with the type taken from the blip's r:embed. The first entry for an
		/// id is kept, and an exception is logged and ends this path only.
		/// </summary>
		private void constuctimageDictionary(ref XmlDocument doc, string xPath, ref XmlNamespaceManager nameSpaceManager, ref Dictionary<string, IMAGETYPE> relationDictionary)
		{
			try
			{
				XmlNodeList nodeList = doc.SelectNodes(xPath, nameSpaceManager);
				XmlNode node = null;
				XmlNode childNode = null;
				XmlNode rNode = null;
				XmlAttribute rattribute = null;
				string shapeName = "";
				for (int i = 0; i < nodeList.Count; i++)
				{
					node = nodeList[i];
					if (null == node)
					{
						continue;
					}
					if (node.Name == "v:shape")
					{
						// The xPath parameter is reused here for child lookups, which is why each
						// branch assigns it before selecting.
						xPath = "./v:imagedata";
						childNode = node.SelectSingleNode(xPath, nameSpaceManager);
						if (null == childNode || null == node.Attributes["id"])
						{
							continue;
						}
						rattribute = childNode.Attributes["r:id"];
						// An imagedata node without an r:id attribute leaves rattribute null; the
						// resulting exception is caught below and ends this path.
						if (relationDictionary.ContainsKey(rattribute.Value) && !imageDictionary.ContainsKey(node.Attributes["id"].Value))
						{
							imageDictionary.Add(node.Attributes["id"].Value, relationDictionary[rattribute.Value]);
						}
						continue;
					}

					xPath = "./wp:docPr";
					childNode = node.SelectSingleNode(xPath, nameSpaceManager);
					if (null == childNode)
					{
						continue;
					}
					rattribute = childNode.Attributes["id"];
					if (null == rattribute)
					{
						continue;
					}
					shapeName = rattribute.Value;

					xPath = "./a:graphic/a:graphicData/pic:pic/pic:blipFill/a:blip";
					rNode = node.SelectSingleNode(xPath, nameSpaceManager);
					if (null == rNode)
					{
						continue;
					}
					rattribute = rNode.Attributes["r:embed"];
					if (relationDictionary.ContainsKey(rattribute.Value) && !imageDictionary.ContainsKey(shapeName))
					{
						imageDictionary.Add(shapeName, relationDictionary[rattribute.Value]);
					}
				}
			}
			catch (Exception e)
			{
				Log.error("constuctimageDictionary failed, " + e.ToString());
			}
		}

		/// <summary>
		/// Returns the image type for a shape and whether it was found. On the first call it builds
		/// the dictionary and marks it built even if the build failed, so it is not retried. For
		/// inline shapes the id is read from the shape's own OpenXML, then nodeID and shapeName are
		/// looked up in turn. As a last resort for inline shapes, the media part names in openxml
		/// decide the type; otherwise imageType stays OTHER.
		/// </summary>
		private bool getImageType(string openxml, string shapeType, string nodeID, string shapeName, ref IMAGETYPE imageType)
		{
			//first, just find shape
			if (false == bInitImageDictionary)
			{
				//init dictionary
				initImageDictionary();
				bInitImageDictionary = true;
				foreach (KeyValuePair<string, IMAGETYPE> item in imageDictionary)
				{
					// With the D specifier the enum value logs as its number, for example PNG logs
					// as 2; the C specifier has no effect on a string key.
					msg = string.Format("imageDictionary item.Key = {0:C} item.value = {1:D}", item.Key, item.Value);
					Log.notice(msg);
				}
			}

			bool bGetImageType = false;
			imageType = IMAGETYPE.OTHER;
			try
			{
				//get id
				if (shapeType == "/wp:inline")
				{
					// For an inline shape the passed nodeID is replaced by the id read from its
					// OpenXML, which is "-1" when none is found.
					nodeID = getInlineShapeID(openxml);
				}
				msg = string.Format("getImageType nodeID = {0:D}.", nodeID);
				Log.notice(msg);

				if (null != imageDictionary)
				{
					if (imageDictionary.ContainsKey(nodeID))
					{
						imageType = imageDictionary[nodeID];
						bGetImageType = true;
					}
					else if (!String.IsNullOrEmpty(shapeName) && imageDictionary.ContainsKey(shapeName))
					{
						imageType = imageDictionary[shapeName];
						bGetImageType = true;
					}
				}

				if (!bGetImageType)
				{
					//get from runtime, distinguish image
					if (shapeType == "/wp:inline")
					{
						bGetImageType = getInlineShapeContentType(openxml, ref imageType);
					}
				}
			}
			catch (Exception e)
			{
				Log.error("justify image type failed, " + e.ToString());
				return bGetImageType;
			}
			return bGetImageType;
		}

		/// <summary>
		/// Returns the id of the first wp:inline docPr in the given OpenXML, or else the id of the
		/// first VML v:shape inside w:pict; it returns "-1" when neither exists, the attribute is
		/// missing, or parsing fails. For example, a docPr with id 5 returns "5".
		/// </summary>
		private string getInlineShapeID(string openxml)
		{
			string nodeID = "-1";
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(openxml);
				XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(doc.NameTable);
				nameSpaceManager.AddNamespace("ve", @"http://schemas.openxmlformats.org/markup-compatibility/2006");
				nameSpaceManager.AddNamespace("r", @"http://schemas.openxmlformats.org/officeDocument/2006/relationships");
				nameSpaceManager.AddNamespace("m", @"http://schemas.openxmlformats.org/officeDocument/2006/math");
				nameSpaceManager.AddNamespace("wp", @"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
				nameSpaceManager.AddNamespace("w", @"http://schemas.openxmlformats.org/wordprocessingml/2006/main");
				nameSpaceManager.AddNamespace("wne", @"http://schemas.microsoft.com/office/word/2006/wordml");
				nameSpaceManager.AddNamespace("pkg", @"http://schemas.microsoft.com/office/2006/xmlPackage");
				nameSpaceManager.AddNamespace("a", @"http://schemas.openxmlformats.org/drawingml/2006/main");
				nameSpaceManager.AddNamespace("pic", @"http://schemas.openxmlformats.org/drawingml/2006/picture");
				nameSpaceManager.AddNamespace("v", @"urn:schemas-microsoft-com:vml");

				//wordOpenXML <pkg:package/pkg:part/pkg:xmlData/w:document/w:body/w:p/w:r/w:drawing/wp:inline/wp:docPr
				string xPath = "/pkg:package/pkg:part/pkg:xmlData/w:document/w:body/w:p/w:r/w:drawing/wp:inline/wp:docPr";
				XmlNode node = doc.SelectSingleNode(xPath, nameSpaceManager);

				if (null == node)
				{
					//is wps, wpsshape
					xPath = "/pkg:package/pkg:part/pkg:xmlData/w:document/w:body/w:p/w:r/w:pict/v:shape";
					node = doc.SelectSingleNode(xPath, nameSpaceManager);
					if (null == node)
					{
						return nodeID;
					}
				}
				XmlAttribute attribute = node.Attributes["id"];
				if (null == attribute)
				{
					return nodeID;
				}		
				
				nodeID = attribute.Value;
			}
			catch (Exception e)
			{
				Log.error("get shapeID failed, " + e.ToString());
				return nodeID;
			}
			return nodeID;
		}

		/// <summary>
		/// Scans the package parts in the given OpenXML and lets the first part whose pkg:name
		/// contains /word/media/ decide the type, for example /word/media/image1.png gives PNG. It
		/// returns true on that first match even if the name has none of the known extensions, in
		/// which case imageType stays OTHER.
		/// </summary>
		private bool getInlineShapeContentType(string openxml, ref IMAGETYPE imageType)
		{
			bool bGetType = false;
			imageType = IMAGETYPE.OTHER;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(openxml);
				XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(doc.NameTable);
				nameSpaceManager.AddNamespace("ve", @"http://schemas.openxmlformats.org/markup-compatibility/2006");
				nameSpaceManager.AddNamespace("r", @"http://schemas.openxmlformats.org/officeDocument/2006/relationships");
				nameSpaceManager.AddNamespace("m", @"http://schemas.openxmlformats.org/officeDocument/2006/math");
				nameSpaceManager.AddNamespace("wp", @"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
				nameSpaceManager.AddNamespace("w", @"http://schemas.openxmlformats.org/wordprocessingml/2006/main");
				nameSpaceManager.AddNamespace("wne", @"http://schemas.microsoft.com/office/word/2006/wordml");
				nameSpaceManager.AddNamespace("pkg", @"http://schemas.microsoft.com/office/2006/xmlPackage");
				nameSpaceManager.AddNamespace("a", @"http://schemas.openxmlformats.org/drawingml/2006/main");
				nameSpaceManager.AddNamespace("pic", @"http://schemas.openxmlformats.org/drawingml/2006/picture");
				nameSpaceManager.AddNamespace("v", @"urn:schemas-microsoft-com:vml");

				string xPath = "/pkg:package/pkg:part";
				XmlNodeList nodeList = doc.SelectNodes(xPath, nameSpaceManager);
				XmlNode node = null;
				XmlAttribute attribute = null;
				for (int i = 0; i < nodeList.Count; i++)
				{
					node = nodeList[i];
					if (null == node)
					{
						continue;
					}
					attribute = node.Attributes["pkg:name"];
					if (null == attribute)
					{
						continue;
					}
					if (!String.IsNullOrEmpty(attribute.Value) && attribute.Value.Contains("/word/media/"))
					{
						if (attribute.Value.Contains("wmf"))
						{
							imageType = IMAGETYPE.WMF;
						}
						else if (attribute.Value.Contains("emf"))
						{
							imageType = IMAGETYPE.EMF;
						}
						else if (attribute.Value.Contains("png"))
						{
							imageType = IMAGETYPE.PNG;
						}
						else if (attribute.Value.Contains("jpeg") || attribute.Value.Contains("jpg"))
						{
							imageType = IMAGETYPE.JPEG;
						}
						bGetType = true;
						break;
					}
				}
			}
			catch (Exception e)
			{
				Log.error("get shape contentType failed, " + e.ToString());
				return bGetType;
			}
			return bGetType;
		}

		/// <summary>
		/// Kills every local process named WINWORD, including instances this code did not start.
		/// The first exception, such as an access failure, silently ends the loop and leaves any
		/// remaining processes running.
		/// </summary>
		private void KillWordProcess()
		{
			try
			{
				Process[] myproc = Process.GetProcessesByName("WINWORD");
				foreach (Process pro in myproc)
				{                 
					pro.Kill();
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Passes the list produced by sortShapes to analysisShapes, which turns long runs of
		/// adjacent drawing shapes into single pictures.
		/// </summary>
		private void processNeedGroupShape()
		{
			List<shapeInfoSort> allShapeInfos = sortShapes();
			analysisShapes(allShapeInfos);
		}

		/// <summary>
		/// Scans the list in order and groups consecutive auto shapes, lines and text boxes. A
		/// shape joins the current group when its start is at most 2 characters past the group's
		/// end and it fits within the page. A group of more than four shapes is cut and pasted back
		/// as one picture. A shape that breaks the run resets the group without starting a new one.
		/// </summary>
		private void analysisShapes(List<shapeInfoSort> allShapeInfos)
		{
			if (null == allShapeInfos)
			{
				return;
			}
			// Page size is truncated to whole points before it is compared with each shape's size.
			int pageWidth = (int)wordDoc.PageSetup.PageWidth;
			int pageHeight = (int)wordDoc.PageSetup.PageHeight;

			int shapeStart = 0;
			int shapeEnd = 0;
			bool bGetStart = false;
			int groupCount = 0;

			for (int i = 0; i < allShapeInfos.Count; i++)
			{
				if (Office.MsoShapeType.msoAutoShape == allShapeInfos[i].shapeType ||
					Office.MsoShapeType.msoLine == allShapeInfos[i].shapeType ||
					Office.MsoShapeType.msoTextBox == allShapeInfos[i].shapeType)
				{
					if (false == bGetStart)
					{
						//set start and end
						shapeStart = allShapeInfos[i].shapeStart;
						shapeEnd = allShapeInfos[i].shapeEnd;
						bGetStart = true;
						groupCount++;
					}
					else if ((allShapeInfos[i].shapeStart - shapeEnd > 2) 
							|| (allShapeInfos[i].shapeWidth > pageWidth)
							|| (allShapeInfos[i].shapeHeight > pageHeight)
						)
					{
						// Only runs of five or more shapes are turned into a picture; shorter runs
						// are dropped and left untouched.
						if (4 < groupCount)
						{
							//do picture group
							wordApp.Selection.SetRange(shapeStart, shapeEnd);
							specialPasterShape(ref shapeStart, ref shapeEnd);
							// After the paste the selection is narrowed to one character at the
							// picture's start.
							wordApp.Selection.SetRange(shapeStart, shapeStart + 1);
						}

						//init variable
						shapeStart = 0;
						shapeEnd = 0;
						bGetStart = false;
						groupCount = 0;
					}
					else
					{
						//continue it
						shapeEnd = allShapeInfos[i].shapeEnd;
						groupCount++;
					}
				}
				else
				{
					//init variable
					shapeStart = 0;
					shapeEnd = 0;
					bGetStart = false;
					groupCount = 0;
				}
			}

			// A qualifying run that reaches the end of the list is flushed here, because no later
			// shape triggers the flush inside the loop.
			if (true == bGetStart && 4 < groupCount)
			{
				//do picture group
				wordApp.Selection.SetRange(shapeStart, shapeEnd);
				specialPasterShape(ref shapeStart, ref shapeEnd);
				wordApp.Selection.SetRange(shapeStart, shapeStart + 1);
			}
		} 
	}
}
