/*
 * Runs the built DXFconvert binary against DDS files made with ImageMagick, then checks its exit
 * code, its terminal output and the PNG files it writes. xUnit makes a new instance for each test,
 * so every test gets a fresh temporary folder, which Dispose deletes. Each test first writes
 * fixtures with Dds, launches the program with Run and then checks results with Exists or by
 * reading the PNG. Run starts a separate tmux server for each launch and shares only the folder's
 * "code" file with the program's shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using ImageMagick;
using Xunit;

namespace DXFconvert.Tests
{
    // Each test runs the built program in a real terminal (tmux), in a temporary folder of its own.
    public class ProgramTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("dxf").FullName;

        public void Dispose()
        {
            // Recursive, so the fixtures, outputs, copy folders, log and code file all go with it.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UsageAndHelpProcessNothing()
        {
            Dds("res", "a");

            // The escape sequence is ANSI bright yellow; the test can see it only because Run
            // captures the screen with its colours.
            Assert.Contains("\u001b[93mPlease pass a list of folders", Run("").Screen);
            Assert.Contains("add all local folders to the list to be processed.", Run("res --help").Screen);
            Assert.False(Exists("res/a.png"));
        }

        [Fact]
        public void ConvertsInPlaceFlippedAndSkipsUnreadableFiles()
        {
            Dds("res", "a", "b");
            Directory.CreateDirectory(Path.Combine(dir, "shared0"));
            File.WriteAllText(Path.Combine(dir, "shared0/bad.dds"), "not a texture");

            (int code, string screen) = Run("res shared0");

            Assert.Equal(0, code);
            // On the terminal only the final count of 2 stays on screen, and the unreadable file
            // adds blank lines around its error.
            Assert.Contains("Converting 2 DDS files in res\nSuccessfully converted 2\nConverting 1 DDS files in shared0\n\n"
                + "Error converting shared0/bad.dds, skipping it.\n\nFinished processing all folders.", screen);
            Assert.True(Exists("res/b.png"));
            using (MagickImage png = new MagickImage(Path.Combine(dir, "res/a.png")))
            {
                IPixelCollection<byte> pixels = png.GetPixels();
                // Channel 0 is red. The source has red in rows 0-3 and blue in rows 4-7, so red 0
                // at row 0 and 255 at row 7 show that the image was flipped vertically.
                Assert.Equal(new byte[] { 0, 255 }, new[] { pixels.GetPixel(0, 0).GetChannel(0), pixels.GetPixel(0, 7).GetChannel(0) });
            }

            // With output redirected to a file, each count gets a line of its own.
            Assert.Equal(0, Run("res > log").Code);
            Assert.Contains("Successfully converted 1\nSuccessfully converted 2\n", File.ReadAllText(Path.Combine(dir, "log")));
        }

        [Fact]
        public void SkipsFolderWithoutDdsAndStopsAtMissingFolder()
        {
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            Dds("res", "a");
            Dds("later", "c");

            // Processing stops at missing, so later, which comes after it, is never converted.
            string screen = Run("empty res missing later").Screen;

            Assert.Contains("Folder empty contains no DDS files, skipping it.", screen);
            Assert.Contains("\u001b[93mThe directory missing does not exist.", screen);
            Assert.True(Exists("res/a.png"));
            Assert.False(Exists("later/c.png"));
        }

        [Fact]
        public void CopyWritesToCopyFolder()
        {
            Dds("res", "a");

            Run("--copy res");

            Assert.True(Exists("copy_res/a.png"));
            Assert.False(Exists("res/a.png"));
        }

        [Fact]
        public void AllFoldersReplacesNamedFolders()
        {
            Dds("res", "a");
            Dds("shared0", "b");

            // Neither named gone exists, yet the run finishes and both real folders are converted,
            // so the flag replaced the named list.
            Assert.Contains("Finished processing all folders.", Run("gone --all-folders gone").Screen);
            Assert.True(Exists("res/a.png") && Exists("shared0/b.png"));
        }

        [Fact]
        public void SilentPrintsOnlyErrors()
        {
            Dds("res", "a", "b");
            Dds("shared0", "c");

            (int code, string screen) = Run("--silent res shared0");

            Assert.Equal(0, code);
            // Trim drops the blank rows that a 40-line capture always includes.
            Assert.Equal("", screen.Trim());
            Assert.True(Exists("res/a.png") && Exists("res/b.png") && Exists("shared0/c.png"));
            Assert.Contains("The directory missing does not exist.", Run("--silent missing").Screen);
        }

        // Writes dir/FOLDER/NAME.dds for each name: 4x8 pixels, red above blue.
        private void Dds(string folder, params string[] names)
        {
            Directory.CreateDirectory(Path.Combine(dir, folder));
            // Red, then blue, appended top to bottom gives a 4x8 image.
            using (MagickImageCollection halves = new MagickImageCollection { new MagickImage(MagickColors.Red, 4, 4), new MagickImage(MagickColors.Blue, 4, 4) })
            using (IMagickImage<byte> image = halves.AppendVertically())
            {
                foreach (string name in names)
                    image.Write(Path.Combine(dir, folder, name + ".dds"), MagickFormat.Dds);
            }
        }

        private bool Exists(string path)
        {
            return File.Exists(Path.Combine(dir, path));
        }

        // Runs DXFconvert with ARGS from a cleared screen in a detached tmux session, on a tmux
        // server of its own; returns its exit code and the screen, with its colours.
        private (int Code, string Screen) Run(string args)
        {
            // A unique server name keeps parallel tests from sharing sessions or the done channel.
            string server = "dxf" + Guid.NewGuid().ToString("N");
            string program = Path.Combine(AppContext.BaseDirectory, "DXFconvert");
            // The clear starts the program on a clean screen. The exit status goes to the code
            // file, the wait-for signal wakes the waiting Tmux call, and the sleep keeps the pane
            // alive until kill-server.
            Tmux(server, $"new-session -d -x 160 -y 40 -c {dir} \"clear; {program} {args}; echo $? > {dir}/code; tmux wait-for -S done; sleep 60\"");
            Tmux(server, "wait-for done");
            string screen = Tmux(server, "capture-pane -e -p");
            Tmux(server, "kill-server");
            // The code file is overwritten on each run, so this reads only this run's status.
            return (int.Parse(File.ReadAllText(Path.Combine(dir, "code"))), screen);
        }

        private static string Tmux(string server, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo("tmux", $"-L {server} {args}") { RedirectStandardOutput = true };
            // Removing TMUX means the client does not treat itself as running inside an outer tmux
            // session.
            start.Environment.Remove("TMUX");
            using (Process tmux = Process.Start(start))
            {
                // Reading output to the end before WaitForExit avoids a deadlock if the pipe
                // buffer fills.
                string output = tmux.StandardOutput.ReadToEnd();
                tmux.WaitForExit();
                return output;
            }
        }
    }
}
