/*
 * Replaces a launcher executable with a new copy and restarts it. Main waits for the launcher's
 * process to exit, polls until its file can be opened exclusively, copies the new file over it,
 * then starts it. Any failure ends in an error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TalraLia
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                if (args.Length < 3)
                    throw new Exception("Updater arguments are missing.");

                int processId;
                // Arguments are the process id, the current executable path and the new executable
                // path, in that order.
                if (!int.TryParse(args[0], out processId))
                    throw new Exception("Launcher process id is invalid.");

                string currentExe = args[1];
                string newExe = args[2];
                string workingDirectory = Path.GetDirectoryName(currentExe);

                WaitForExit(processId);
                WaitForUnlocked(currentExe);

                File.Copy(newExe, currentExe, true);
                // Removing the source copy is best effort.
                try { File.Delete(newExe); } catch { }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = currentExe;
                startInfo.WorkingDirectory = workingDirectory;
                startInfo.UseShellExecute = true;

                Process.Start(startInfo);
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "DorroTra updater failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void WaitForExit(int pid)
        {
            try
            {
                // A process that is already gone makes the lookup throw, which is ignored, so
                // waiting just ends; after 15 seconds it also returns.
                Process process = Process.GetProcessById(pid);
                if (!process.HasExited)
                    process.WaitForExit(15000);
            }
            catch { }
        }

        private static void WaitForUnlocked(string path)
        {
            // 100 tries with 100 ms pauses give about ten seconds before failing.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // FileShare.None fails while any other handle is open; OpenOrCreate makes an
                    // empty file for a missing path, which the copy then overwrites.
                    using (FileStream stream = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        return;
                    }
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }

            throw new Exception("The launcher is still locked by Windows. Close it and try again.");
        }
    }
}
