/*
 * Prints the HYSYS root, then starts HYSYS through PfdFromFileExtractor, optionally saves the case
 * file named in the first argument, and prints that case's XML; any failure prints the extractor's
 * Err and returns 1.
 */
using System;
using HysysPfdExtractor;

namespace ExtractPfd
{
    internal static class Program
    {
        // Usage: ExtractPfd <case file> [--save]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: ExtractPfd <case file> [--save]");
                return 1;
            }
            Console.WriteLine(PfdFromFileExtractor.HysysRoot);

            // Creating the extractor starts HYSYS; disposing it quits HYSYS
            using (var extractor = new PfdFromFileExtractor())
            {
                string xml = null;
                bool save = args.Length > 1 && args[1] == "--save";
                // Save runs first, and if it fails GetXml is skipped, so Err holds whichever step
                // failed.
                if ((save && !extractor.Save(args[0])) || !extractor.GetXml(args[0], ref xml))
                {
                    Console.Error.WriteLine(extractor.Err);
                    return 1;
                }
                Console.WriteLine(xml);
            }
            return 0;
        }
    }
}
