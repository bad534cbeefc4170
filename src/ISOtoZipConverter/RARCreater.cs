/*
 * Runs Rar.exe from the working directory on a worker thread to archive a folder recursively. It
 * counts each file that the archiver reports as added or updated in FilesAdded. Compress starts
 * the thread and StopCompress aborts it, so StopCompress needs a prior Compress. Results arrive
 * through Finished or ExceptionOccured, which are raised on the worker thread.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace ISOtoZipConverter
{
    class RARCreater
    {
        private int filesAdded = 0;
        public int FilesAdded
        {
            get { return filesAdded; }
            set { filesAdded = value; }
        }

        private String rarFile = null;
        private String sourceFolder = null;
        private Thread thread = null;

        public RARCreater(String rarFile, String sourceFolder)
        {
            this.rarFile = rarFile;
            this.sourceFolder = sourceFolder;
        }

        public void Compress()
        {
            thread = new Thread(new ThreadStart(compressFolder));
            thread.Start();
        }

        public void StopCompress()
        {
            // Abort raises ThreadAbortException in the worker, and Join waits until it has
            // unwound, so a running archiver is killed before this returns.
            thread.Abort();
            thread.Join();
        }

        //procedure which run in new thread and compress file
        private void compressFolder()
        {
            try{
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // With rarFile out.rar and sourceFolder C:\x this builds a -r -ep1 "out.rar"
                // "C:\x\", and quoting both paths keeps spaces intact.
                String argumentsString = "a -r -ep1 \"" + rarFile + "\" \"" + sourceFolder + "\\\"";

                startInfo.ErrorDialog = false;
                startInfo.UseShellExecute = false;
                startInfo.Arguments = argumentsString;
                startInfo.FileName = ".\\Rar.exe";
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;

                using (Process process = Process.Start(startInfo))

                try{
                    while (!process.StandardOutput.EndOfStream)
                    {
                        String s = process.StandardOutput.ReadLine();
                        // Only lines starting with Adding or Updating are counted, so header and
                        // summary lines leave filesAdded unchanged.
                        if (s.StartsWith("Adding") || s.StartsWith("Updating"))
                        {
                            filesAdded++;
                        }
                    }
                    // The archive is only done when the archiver exits with 0
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        ExceptionOccured(this, new ExceptionEventArgs(new Exception("Rar.exe exited with code " + process.ExitCode)));
                    else
                        Finished(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Any failure here, including the abort from StopCompress, kills the archiver;
                    // the abort is rethrown after this block and swallowed outside, so no event
                    // fires.
                    process.Kill();
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception ex)
            {
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }

        public event FinishEventHandler Finished;
        public event ExceptionOccuredHandler ExceptionOccured;
    }
}
