using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TalraLia.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Resolved from the test output directory up to the program's Debug net48 build, so that
        /// build must exist before these tests run under mono.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/TalraLia.exe"));
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets its own temporary
        /// directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        private string Script(string name, string word)
        {
            string path = Path.Combine(dir, name);
            // The script writes the word and a newline to "ran", relative to its working
            // directory.
            File.WriteAllText(path, "#!/bin/sh\necho " + word + " > ran\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        private static Process Start(string file, params string[] args)
        {
            return Process.Start(file, args);
        }

        [Fact]
        public void UpdateReplacesTheFileAndStartsIt()
        {
            string current = Script("app", "old");
            string download = Script("app.new", "new");
            string newText = File.ReadAllText(download);
            // Its id, taken from a process that ends after about a second, is the updater's first
            // argument.
            Process launcher = Start("sleep", "1");

            Process updater = Start("mono", Exe, launcher.Id.ToString(), current, download);
            Assert.True(updater.WaitForExit(30000));

            Assert.Equal(newText, File.ReadAllText(current));
            Assert.False(File.Exists(download));
            string ran = Path.Combine(dir, "ran");
            // Polls up to 100 times at 100 ms, about ten seconds, because the script runs
            // separately from the updater.
            for (int i = 0; i < 100 && !File.Exists(ran); i++)
                Thread.Sleep(100);
            Assert.Equal("new\n", File.ReadAllText(ran));
        }

        [Fact]
        public void BadProcessIdShowsTheErrorBoxAndReplacesNothing()
        {
            string current = Script("app", "old");
            string download = Script("app.new", "new");
            string oldText = File.ReadAllText(current);

            // A non-numeric first argument where a process id is expected.
            Process updater = Start("mono", Exe, "launcher", current, download);
            try
            {
                // The search blocks until such a window appears; timeout stops it after 30 seconds
                // with a non-zero exit code.
                Process search = Start("timeout", "30", "xdotool", "search", "--sync", "--name", "DorroTra updater failed");
                search.WaitForExit();
                Assert.Equal(0, search.ExitCode);
                Assert.Equal(oldText, File.ReadAllText(current));
                Assert.True(File.Exists(download));
            }
            finally
            {
                // Ends the updater, which may still be showing the box.
                updater.Kill();
            }
        }
    }
}
