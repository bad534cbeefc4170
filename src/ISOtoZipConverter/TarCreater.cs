using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace ISOtoZipConverter
{
    /// <summary>
    /// Packs a folder into a tar on one background thread. Finished and ExceptionOccured are raised
    /// on that thread and invoked without a null check, so a handler is expected on each before
    /// Compress.
    /// </summary>
    class TarCreater
    {
        public enum Compression
        { None, Compress, Gzip, Bzip2 }

        // Events
        public event FinishEventHandler Finished;
        public event ExceptionOccuredHandler ExceptionOccured;

        // Track the progress
        private long bytesAdded = 0;
        public long BytesAdded { get => bytesAdded; set => bytesAdded = value; }
        // Source and target folders/files
        private string targetFile = null;
        private string sourceFolder = null;
        // For creating the zipFile recursive and to do it in the background!
        private Thread thread = null;
        private Compression method = Compression.Compress;
        // To exit the process of compressin
        private bool exiting = false;
        /// <summary>
        /// This function can crates a Tar file in different Compressions.
        /// </summary>
        /// <param name="targetFile">The path of the traget file.</param>
        /// <param name="sourceFolder">The folder with is to be made into a tar file.</param>
        /// <param name="compressMethod">Which compression should be used.</param>
        public TarCreater(string targetFile, string sourceFolder, Compression compressMethod = Compression.Compress)
        {
            // Instance variables
            this.targetFile = targetFile;
            this.sourceFolder = sourceFolder;
            method = compressMethod;
        }
        /// <summary>
        /// This function creates the tar file using the compressFolder
        /// </summary>
        public void Compress()
        {
            // Start creating the zip
            thread = new Thread(compressFolder);
            // Unlike StopCompress, errors from starting the thread reach the caller.
            thread.Start();
        }
        /// <summary>
        /// This function stops compressing of the Tar-file
        /// so that the code will exit after the next iteration.
        /// </summary>
        public void StopCompress()
        {
            try
            {
                exiting = true;
                // Blocks until the worker sees the flag, which is checked only between files, so
                // the file being written is finished first. Finished is not raised after a stop.
                thread.Join();
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }

        /// <summary>
        /// This function makes a tar archive of a folder
        /// </summary>
        private void compressFolder()
        {
            try
            {
                // Prepare data stuff
                // This is to process folders only after all the subfolders have been processed.
                Stack<string> foldersToProcess = new Stack<string>();
                // Add sourceFolder to initiate an recursive loop in while
                foldersToProcess.Push(sourceFolder);

                // Write the Tar-file
                // Create streem to hold the tarfile
                Stream outStream = File.Create(targetFile);
                // Gzip and Bzip2 pack the tar through their compressor; None and Compress write it plain
                if (method == Compression.Gzip) outStream = new GZipOutputStream(outStream);
                else if (method == Compression.Bzip2) outStream = new BZip2OutputStream(outStream);
                // The default block factor of 20 gives records of 20 × 512 = 10240 bytes.
                TarArchive tarArchive = TarArchive.CreateOutputTarArchive(outStream, TarBuffer.DefaultBlockFactor);
                // RootPath is given with '/' separators, the form tar entry names use, so "C:\src"
                // becomes "C:/src".
                tarArchive.RootPath = sourceFolder.Replace('\\', '/');

                // Disposing tarArchive writes what it still holds and the end of the archive, then closes outStream
                using (tarArchive)
                {
                    // Each folder's files are written before its subfolders are pushed, and the
                    // stack then takes the last listed subfolder first.
                    while (foldersToProcess.Count > 0)
                    {
                        // Get next folder in row
                        string currentFolder = foldersToProcess.Pop();
                        // Get files in current folder
                        string[] files = Directory.GetFiles(currentFolder);
                        // Get folders in current folder
                        string[] folders = Directory.GetDirectories(currentFolder);
                        // Write every file in the source folder and the subfolders into the tar-file
                        foreach (var file in files)
                        {
                            // If the exiting var is true then it will return
                            if (!exiting)
                            {

                                // See https://github.com/icsharpcode/SharpZipLib/wiki/GZip-and-Tar-Samples#using-and-compressing-a-tar-file-1
                                // See https://github.com/icsharpcode/SharpZipLib/wiki/GZip-and-Tar-Samples#using-and-compressing-a-tar-file-2
                                TarEntry tarEntry = TarEntry.CreateEntryFromFile(file);
                                // false keeps WriteEntry from descending; the stack walks the
                                // subfolders instead, and only files get entries, so empty folders
                                // are left out.
                                tarArchive.WriteEntry(tarEntry, false);
                                FileInfo fileInfo = new FileInfo(file);
                                // Progress grows by a whole file's length once that file is
                                // written: a 3 MB file adds 3145728 at once.
                                bytesAdded += fileInfo.Length;

                            }
                            else
                                return;
                        }
                        // Recursive -> push the some function again so that it calles the same function process with an other folder
                        foreach (var folder in folders)
                        {
                            // If the exiting var is true then it will return
                            if (!exiting)
                                foldersToProcess.Push(folder);
                            else
                                return;
                        }
                    }
                }
                // Raise the finshed event when the function finshes
                if (!exiting) Finished(this, EventArgs.Empty);
                
            }
            // Needed for stopping the thread comming from the stop function made by VS
            catch (ThreadAbortException)
            { }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }

    }


}
