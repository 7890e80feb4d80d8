/*
 * Turns the non-bitmap images inside a .docx into PNGs. The bundled 7-Zip extracts the package.
 * Each relationship in word/_rels/document.xml.rels that targets a media file without a known
 * bitmap extension is converted by Util.ConvertVectorToPng and pointed at the new file.
 * [Content_Types].xml then gets png and gif defaults. The archive is rebuilt in place only if some
 * image was converted and that rewrite worked. shapeInfoSort orders shape records by their start,
 * and ImageRect holds a width and a height.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.IO;

using Size = System.Drawing.Size;

namespace WordProcessing
{
    class shapeInfoSort : IComparable<shapeInfoSort>
    {
        public int shapeID { get; set; }
        public int shapeStart { get; set; }
        public int shapeEnd { get; set; }
        public Microsoft.Office.Core.MsoShapeType shapeType { get; set; }
        public int shapeWidth { get; set; }
        public int shapeHeight { get; set; }

        /// <summary>
        /// Ordering uses shapeStart only, so shapes with the same start compare equal whatever
        /// their other fields. For starts 10 and 25, 10 gives -1 and sorts first, and 25 against 10
        /// gives 1.
        /// </summary>
        public int CompareTo(shapeInfoSort p)
        {
            if (this.shapeStart == p.shapeStart)
                return 0;
            else if (this.shapeStart >= p.shapeStart)
                return 1;
            return -1;
        }
    }
    public class ImageRect
    {
        public int width;
        public int height;
        public ImageRect()
        {
            this.width = 0;
            this.height = 0;
        }
        ~ImageRect() { }
    }
    public class WordZipProcessing
    {
        public WordZipProcessing()
        {
        }
        ~WordZipProcessing() { }
        /// <summary>
        /// outputDir must end with a path separator, because it is joined by plain concatenation.
        /// The file worked on is outputDir plus the input's name with .docx, not inputPath itself,
        /// and it is replaced in place. Returns false only when an exception escapes; with nothing
        /// to convert it returns true and leaves the file as it was.
        /// </summary>
        public bool process(string inputPath, string outputDir)
        {
            Log.notice("Word_Process begin WordZipProcessing, " + inputPath);

            string unzipDir = outputDir + "unzip" ;
            // A folder left over from an earlier run, for example one kept when an exception
            // skipped the cleanup below, is removed so that extraction starts empty.
            if (Directory.Exists(unzipDir))
                Util.DelDir(unzipDir);

            bool needZip = false;
            try
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(inputPath);
                fileName = fileName + ".docx";

                System.Diagnostics.Process p = new System.Diagnostics.Process();
                var Dir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                p.StartInfo.FileName = Path.Combine(Dir, "7-Zip", "7z.exe");
                p.StartInfo.Arguments = "x \"" + outputDir + fileName + "\" -o\"" + unzipDir + "\"";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
                string relFile = Path.Combine(unzipDir, "word", "_rels", "document.xml.rels");
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(relFile);
                XmlNodeList rootNodeList = xDoc.ChildNodes;
                XmlNode node = null;
                // Walks the top-level nodes to find the Relationships element; each of its
                // children that has a Target is one relationship.
                for (int i = 0; i < rootNodeList.Count; i++)
                {
                    node = rootNodeList[i];
                    if (node.Name == "Relationships")
                    {
                        XmlNodeList childNodeList = node.ChildNodes;
                        XmlNode childOne = null;
                        XmlAttribute attribute = null;
                        string targetFile = "";
                        string oldImageFile = "";
                        string newImagefile = "";
                        for (int j = 0; j < childNodeList.Count; j++)
                        {
                            childOne = childNodeList[j];

                            attribute = childOne.Attributes["Target"];
                            // The extension test is a substring match on the whole target, so a
                            // name containing gif, png, jpeg, jpg or bmp anywhere is left alone,
                            // and anything else under media/ is converted.
                            if (attribute != null
                                && attribute.Value.Contains("media/")
                                && !attribute.Value.Contains("gif")
                                && !attribute.Value.Contains("png")
                                && !attribute.Value.Contains("jpeg")
                                && !attribute.Value.Contains("jpg")
                                && !attribute.Value.Contains("bmp"))
                            {
                                targetFile = attribute.Value;
                                // For target media/image3.emf, targetFile is image3.emf, the new
                                // file is word\media\image3_1.png and the new target is
                                // media/image3_1.png.
                                targetFile = targetFile.Substring(targetFile.LastIndexOf("/") + 1);
                                oldImageFile = Path.Combine(unzipDir, "word", "media", targetFile);
                                newImagefile = Path.Combine(unzipDir, "word", "media", System.IO.Path.GetFileNameWithoutExtension(targetFile) + "_1.png");

                                // The original is deleted and the relationship rewritten only when
                                // conversion succeeds. A failed conversion leaves that image as it
                                // was and does not set needZip.
                                if (Util.ConvertVectorToPng(oldImageFile, newImagefile))
                                {
                                    File.Delete(oldImageFile);
                                    attribute.Value = "media/" + System.IO.Path.GetFileNameWithoutExtension(targetFile) + "_1.png";
                                    needZip = true;
                                }
                            }
                        }
                    }
                }
                // The file is saved even when nothing changed; the extracted copy is discarded
                // unless it is zipped again.
                xDoc.Save(relFile);
                // The new PNG parts need a matching content type, so a failed rewrite cancels the
                // rezip and the original .docx stays as it was.
                if (!reWriteContentTypesFile(unzipDir))
                    needZip = false;
                if (needZip)
                {
                    Log.notice("Word_Process WordZipProcessing done " + inputPath);
                    // 7z a adds to an existing archive, so the old file is deleted first to build
                    // a fresh one. Zipping unzipDir\* puts word, _rels and [Content_Types].xml at
                    // the archive root.
                    File.Delete(outputDir + fileName);
                    p = new System.Diagnostics.Process();
                    p.StartInfo.FileName = Path.Combine(Dir, "7-Zip", "7z.exe");
                    p.StartInfo.Arguments = "a -tzip \"" + outputDir + fileName + "\" \"" + Path.Combine(unzipDir, "*") + "\"";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;
                    p.Start();
                    p.WaitForExit();
                }
                Util.DelDir(unzipDir);
            }
            catch (Exception ex)
            {
                Log.error("unzip failed, file: " + inputPath + " " + ex.ToString());

                return false;
            }
            Log.notice("Word_Process end WordZipProcessing, " + inputPath);

            return true;
        }

        /// <summary>
        /// Adds Default entries for png and gif before the closing &lt;/Types&gt; tag when no such
        /// entry exists, and writes the file only if something changed. Returns false when reading
        /// or writing throws. For example, a file with only jpeg and xml defaults gains both
        /// entries. Replace acts on every &lt;/Types&gt; in the text, so the file is expected to
        /// contain exactly one.
        /// </summary>
        public bool reWriteContentTypesFile(string unzipDir)
        {
            try
            {
                bool rewrited = false;
                string filepath = Path.Combine(unzipDir, "[Content_Types].xml") ;
                var contentText = System.IO.File.ReadAllText(filepath);

                if (!System.Text.RegularExpressions.Regex.Match(contentText, "<Default.*Extension=\"png\"").Success)
                {
                    var oldRef = "</Types>";
                    var newRef = "<Default Extension=\"png\" ContentType=\"image/png\"/></Types>";
                    contentText = contentText.Replace(oldRef, newRef);
                    rewrited = true;
                }
                if (!System.Text.RegularExpressions.Regex.Match(contentText, "<Default.*Extension=\"gif\"").Success)
                {
                    var oldRef = "</Types>";
                    var newRef = "<Default Extension=\"gif\" ContentType=\"image/gif\"/></Types>";
                    contentText = contentText.Replace(oldRef, newRef);
                    rewrited = true;
                }
                if (rewrited)
                    System.IO.File.WriteAllText(filepath, contentText);
            }
            catch
            {
                Log.error("reWriteContentTypesFile fail: ");
                return false;
            }
            return true;
        }
    }

}
