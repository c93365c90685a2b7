/*
 * Command-line entry point that reads a song list path after -m and a WAV list path after -w, then
 * runs the song packer followed by the WAV packer; both lists are required.
 */
using System;
using System.Linq;

namespace mucom88mdcCnv
{
    class Program
    {
        static string Mubfilelist = null;
        static string Wavfilelist = null;

        static void Main(string[] args)
        {
            // With no arguments, or with -h anywhere, prints the usage text and exits the process
            // with code 0.
            if (args.Count() == 0) Usage();

            // Options are matched one by one; "-m" or "-w" as the last argument has no value, and a
            // repeated option keeps the last value.
            for (int i = 0; i < args.Count(); i++)
            {
                switch (args[i])
                {
                    case "-h":
                        Usage();      // usage
                        break;
                    case "-m":
                        Mubfilelist = args.ElementAtOrDefault(i + 1);     // mubfiles_list.txt
                        break;
                    case "-w":
                        Wavfilelist = args.ElementAtOrDefault(i + 1);     // wavfiles_list.txt
                        break;
                }
            }

            // A missing value for either option stops the program with a message before any file
            // is read.
            if (Mubfilelist == null || Wavfilelist == null)
            {
                Console.WriteLine("引数が足りません。");
                return;
            }

            PkgMub.PkgMubCnv.PkgMubCnvMain(Mubfilelist);
            PkgWav.PkgWavCnv.PkgWavCnvMain(Wavfilelist);
        }

        static void Usage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("\t-h help disp");
            Console.WriteLine("\t-m mubfile_list.txt");
            Console.WriteLine("\t-w wavfile_list.txt");
            Environment.Exit(0);
        }
    }
}
