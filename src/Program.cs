/*
 * Converts every DDS file in each folder given on the command line into a vertically flipped PNG
 * with ImageMagick. Main first calls ExtractOptions, which sets the static Copy and Silent flags
 * and returns the folder list, or null to ask for help. PNGs go beside the sources, or into a
 * "copy_" directory when Copy is set. A file that fails to convert is reported and skipped, while
 * a missing folder ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImageMagick;

namespace DXFconvert
{
    internal class Program
    {
        /// <summary>
        /// Set by --copy; makes Main write output into "copy_" plus the folder name instead of the
        /// source folder.
        /// </summary>
        private static bool Copy;
        /// <summary>
        /// Set by --silent; only Trace checks it, so Error messages still print.
        /// </summary>
        private static bool Silent;

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Error("Please pass a list of folders to process as arguments\nFor example: DXFconvert.exe resources sharedassets0 sharedassets1\nPass --help for a list of options.");
                return;
            }

            // All options are read before any folder is processed, so a flag applies to every
            // folder wherever it appears in args.
            List<string> folders = ExtractOptions(args);

            if (folders == null)
            {
                Trace("--help\t\t\tshow this help screen and exit.");
                Trace("--copy\t\t\tcopy converted TGA files to an output directory.");
                Trace("--all-folders\t\tadd all local folders to the list to be processed.");
                Trace("--silent\t\t\t\tno console output.");
                return;
            }

            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder))
                {
                    Error("The directory {0} does not exist.", folder);
                    // Returning rather than continuing skips every later folder and the final
                    // "Finished" message.
                    return;
                }

                string[] dds = Directory.GetFiles(folder, "*.dds");

                if (dds.Length == 0)
                {
                    Trace("Folder {0} contains no DDS files, skipping it.", folder);
                    continue;
                }

                string imagePath = folder;

                if (Copy)
                {
                    // For example "./sharedassets0" is trimmed to "sharedassets0" by
                    // ExtractOptions, giving "copy_sharedassets0" here.
                    imagePath = "copy_" + folder;
                    Directory.CreateDirectory(imagePath);
                }
                
                Trace("Converting {0} DDS files in {1}", dds.Length, folder);
                Trace("");

                int converted = 0;

                foreach (string file in dds)
                {
                    try
                    {
                        using (MagickImage image = new MagickImage(file))
                        {
                            image.Flip();
                            // ImageMagick picks the output format from the ".png" extension; an
                            // existing PNG of the same name is written over.
                            image.Write(imagePath + "/" + Path.GetFileNameWithoutExtension(file) + ".png");
                        }
                    }
                    catch (Exception)
                    {
                        Trace("Error converting {0}, skipping it.", file);
                        Trace("");
                        continue;
                    }

                    // Rewrites the line of the previous success message, so the count updates in
                    // place; the blank Trace before the loop, and after each failure, provides
                    // that line. With input or output redirected the cursor reads as row 0, and
                    // each count gets a line of its own.
                    if (!Silent && Console.CursorTop > 0)
                        Console.SetCursorPosition(Console.WindowLeft, Console.CursorTop - 1);
                    Trace("Successfully converted {0}", ++converted);
                }
            }

            // With no folders, for example when only --copy was passed, this prints "Finished
            // processing."
            Trace("Finished processing{0}", folders.Count > 0 ? " all folders." : ".");
        }

        private static List<string> ExtractOptions(string[] args)
        {
            List<string> folders = new List<string>();
            bool allFolders = false;

            foreach (string arg in args)
            {
                switch (arg)
                {
                    case "--help":
                        // Stops at once, so options later in args are never read, though earlier
                        // ones have already set their flags.
                        return null;
                    case "--copy":
                        Copy = true;
                        break;
                    case "--silent":
                        Silent = true;
                        break;
                    case "--all-folders":
                        // Replaces any folders collected so far with every subdirectory of the
                        // current directory, and the default case then ignores later folder
                        // arguments.
                        folders = Directory.GetDirectories(".").ToList();
                        allFolders = true;
                        break;
                    default:
                        if (!allFolders)
                            folders.Add(arg);
                        break;
                }
            }

            // Strips a leading "./" or ".\", as Directory.GetDirectories(".") returns, so the
            // "copy_" prefix yields a sibling directory name.
            for (int i = 0; i < folders.Count; i++)
                if (folders[i].StartsWith("./") || folders[i].StartsWith(".\\"))
                    folders[i] = folders[i].Substring(2);

            return folders;
        }

        private static void Error(string message, params object[] args)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(message, args);
            // Resets to White rather than to the console's previous color.
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static void Trace(string message, params object[] args)
        {
            if (!Silent)
                Console.WriteLine(message, args);
        }
    }
}
