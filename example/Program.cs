/*
 * Runs one extraction from the command line: it parses the mode name without regard to case,
 * passes the target, source file and overwrite flag to Extracter.Extract, then prints
 * Extracter.CurrentFile.
 */
using System;
using WDFExtracter;

namespace Example
{
    class Program
    {
        //Example.exe <target folder> <.wdf, .ani or .ini file> <WDF|ANI|INI> [overwrite]
        static int Main(string[] Args)
        {
            if (Args.Length < 3)
            {
                Console.WriteLine("usage: Example.exe <target folder> <.wdf, .ani or .ini file> <WDF|ANI|INI> [overwrite]");
                return 1;
            }
            // A mode name outside ExtractMode makes Enum.Parse throw, so the program ends with an
            // exception instead of the usage text.
            ExtractMode Mode = (ExtractMode)Enum.Parse(typeof(ExtractMode), Args[2], true);
            // Only the exact lower-case word "overwrite" turns overwriting on.
            bool Overwrite = Args.Length > 3 && Args[3] == "overwrite";
            Extracter.Extract(Args[0], Args[1], Overwrite, Mode);
            Console.WriteLine(Extracter.CurrentFile);
            return 0;
        }
    }
}
