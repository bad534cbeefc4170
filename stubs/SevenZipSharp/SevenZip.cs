// Stand-in for SevenZipSharp (namespace SevenZip), which no registry here serves and which needs
// a Windows 7z.dll. It has only the members that SevenZipCreater calls, and hands the work on to
// the 7z command (Debian's p7zip-full).
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace SevenZip
{
    public enum OutArchiveFormat { SevenZip }

    // The value is the level that 7z takes after -mx
    public enum CompressionLevel { Normal = 5 }

    public enum CompressionMode { Create }

    // Progress events are raised on the thread that called CompressDirectory
    public enum EventSynchronizationStrategy { AlwaysSynchronous }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int percentDone)
        {
            PercentDone = percentDone;
        }

        public int PercentDone { get; private set; }

        // Set by a handler to stop the work
        public bool Cancel { get; set; }
    }

    public class SevenZipCompressor
    {
        public OutArchiveFormat ArchiveFormat { get; set; }
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;
        public CompressionMode CompressionMode { get; set; }
        public bool ScanOnlyWritable { get; set; }
        public bool IncludeEmptyDirectories { get; set; }
        public EventSynchronizationStrategy EventSynchronization { get; set; }

        public event EventHandler<ProgressEventArgs> Compressing;

        /// <summary>
        /// Packs the directory's contents, empty folders included, into a new 7z archive written to
        /// archiveStream. A handler that sets Cancel ends 7z, and nothing is written.
        /// </summary>
        public void CompressDirectory(string directory, Stream archiveStream)
        {
            // 7z needs a file it can seek in, so the archive is made in a temp file first
            string archiveFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".7z");
            ProcessStartInfo startInfo = new ProcessStartInfo("7z", "a -t7z -mx" + (int)CompressionLevel + " -bsp1 -y \"" + archiveFile + "\" *");
            startInfo.WorkingDirectory = directory;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    var errors = process.StandardError.ReadToEndAsync();
                    // -bsp1 writes the percent done, such as " 42%", to the output as it goes
                    char[] buffer = new char[256];
                    int read;
                    while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        MatchCollection percents = Regex.Matches(new string(buffer, 0, read), @"(\d+)%");
                        if (percents.Count == 0 || Compressing == null)
                            continue;
                        ProgressEventArgs e = new ProgressEventArgs(int.Parse(percents[percents.Count - 1].Groups[1].Value));
                        Compressing(this, e);
                        if (e.Cancel)
                        {
                            process.Kill();
                            process.WaitForExit();
                            return;
                        }
                    }
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new IOException("7z failed: " + errors.Result.Trim());
                }
                using (FileStream archive = File.OpenRead(archiveFile))
                {
                    archive.CopyTo(archiveStream);
                }
            }
            finally
            {
                File.Delete(archiveFile);
            }
        }
    }
}
