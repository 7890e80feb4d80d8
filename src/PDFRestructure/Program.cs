/*
 * Runs WordProcessing.process and then WordZipProcessing.process on the input file and output
 * folder, returning 0 only when both succeed; the second is skipped once the first fails.
 */
using System;
using System.IO;

namespace WordProcessing
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (2 > args.Length)
            {
                Console.WriteLine("usage: PDFRestructure <input .docx> <output folder>");
                return 1;
            }
            // Makes the path absolute and ends it with exactly one separator, so "out" and "out//"
            // both give "/abs/out/".
            string outputDir = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (new WordProcessing().process(args[0], outputDir) && new WordZipProcessing().process(args[0], outputDir))
            {
                return 0;
            }
            return 1;
        }
    }
}
