/*
 * Opens the XPS file named in args[0] with CXPSReader, in memory-saving mode if -m follows, then
 * reads each page and prints its outcome. Error text comes back through one shared UTF-16 buffer,
 * and the exit code is 2 for bad usage and 1 for an open failure or any counted failure.
 */
using System;

// The host's part: opens the XPS file named on the command line and reads every page
// into the CDL display list (CDL.dll beside the program).
static class Program
{
    [STAThread]
    static unsafe int Main(string[] args)
    {
        int i;
        int numPages;
        int failures = 0;
        // Reader calls write null-terminated text here, and new string((char*)result) copies it up
        // to the first zero.
        ushort* result = stackalloc ushort[256];

        if (args.Length < 1)
        {
            Console.WriteLine("usage: XPS_reader <file.xps> [-m]");
            return 2;
        }

        using (CXPSReader reader = new CXPSReader())
        {
            reader.mFileName = args[0];
            if (args.Length > 1 && args[1] == "-m")
            {
                reader.SetOptomizeProcessingForMemory(true);
            }

            if (reader.OpenXPSFile(result) == false)
            {
                Console.WriteLine("cannot open " + args[0] + ": " + new string((char*)result));
                return 1;
            }

            numPages = reader.GetNumPages(result);
            Console.WriteLine("pages: " + numPages);
            // A count below one is counted as a failure, and the page loop then runs zero times.
            if (numPages < 1)
            {
                Console.WriteLine(new string((char*)result));
                ++failures;
            }

            for (i = 0; i < numPages; i++)
            {
                *result = 0;
                // The first slot is cleared beforehand so a failure that leaves no message prints
                // empty text rather than the previous page's error.
                if (reader.ReadPage(i, result))
                {
                    Console.WriteLine("page " + (i + 1) + ": read");
                }
                else
                {
                    Console.WriteLine("page " + (i + 1) + ": " + new string((char*)result));
                    ++failures;
                }
            }
            reader.CloseFile();
        }
        return failures == 0 ? 0 : 1;
    }
}
