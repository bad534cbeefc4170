using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ISOtoZipConverter
{
    /// <summary>
    /// Packs a folder into a zip on one background thread. Finished and ExceptionOccured are raised
    /// on that thread and invoked without a null check, so a handler is expected on each before
    /// Compress.
    /// </summary>
    class ZIPCreater
    {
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
        // To exit the process of compressin
        private bool exiting = false;

        public ZIPCreater(string targetFile, string sourceFolder)
        {
            // Instance variables
            this.targetFile = targetFile;
            this.sourceFolder = sourceFolder;
        }
        /// <summary>
        /// This function starts the compressFolder function to create a zip file.
        /// This is done on a different thread then the UI thread.
        /// </summary>
        public void Compress()
        {
            // Start creating the zip
            thread = new Thread(compressFolder);
            // Unlike StopCompress, errors from starting the thread reach the caller.
            thread.Start();
        }
        /// <summary>
        /// This function stops the compressing of the zip file so that the code will exit after the next iteration.
        /// </summary>
        public void StopCompress()
        {
            try
            {
                exiting = true;
                // Waits until the worker sees the flag between files. Leaving early still disposes
                // the ZipOutputStream, so a stopped run leaves a closed archive holding the files
                // written so far, and Finished is not raised.
                thread.Join();
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }
        /// <summary>
        /// This function goes recursive trough a folder to create a zip of that folder.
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
                // File.Create replaces an existing target, and disposing zos also closes the file
                // stream. Level 5 lies on the 0 to 9 scale.
                using (ZipOutputStream zos = new ZipOutputStream(File.Create(targetFile)))
                {
                    // Set compression level to 5 (normal)
                    zos.SetLevel(5);
                    // Each folder's files are written before its subfolders are pushed, and the
                    // stack then takes the last listed subfolder first. Only files get entries, so
                    // empty folders do not appear.
                    while (foldersToProcess.Count > 0)
                    {
                        // Get next folder in row
                        string currentFolder = foldersToProcess.Pop();
                        // Get files in current folder
                        string[] files = Directory.GetFiles(currentFolder);
                        // Get folders in current folder
                        string[] folders = Directory.GetDirectories(currentFolder);
                        // Buffer for while reading
                        byte[] buffer = new byte[4096];
                        // Write every file in the folder into the zip file
                        foreach (var file in files)
                        {
                            // If the exiting var is true then it will return
                            if (!exiting)
                            {
                                // Example: source "C:\src" and file "C:\src\sub\x.txt" give
                                // "\sub\x.txt", then "sub\x.txt" after the trim. GetFiles keeps
                                // sourceFolder as the leading part, so only that part is cut.
                                string innerZip = file.Substring(sourceFolder.Length);		// the current file
                                innerZip = innerZip.TrimStart(new char[] { '\\' });		// file without "\" at the beginning
                                ZipEntry entry = new ZipEntry(innerZip);				// create zip entry
                                // Entries carry the packing time, not the file's own time.
                                entry.DateTime = DateTime.Now;							// set entry DateTime
                                zos.PutNextEntry(entry);							// open file entry
                                using (FileStream fs = File.OpenRead(file))
                                {
                                    int bytesRead;
                                    // While loop
                                    do
                                    {
                                        // The last pass reads 0 bytes and writes nothing, which
                                        // ends the loop; an empty file still gets an entry.
                                        bytesRead = fs.Read(buffer, 0, buffer.Length);		// read the file
                                        zos.Write(buffer, 0, bytesRead);					// write file to zip
                                        // Counts bytes read before compression, not the size of
                                        // the zip.
                                        bytesAdded += bytesRead;							// track progress -> fires event in main thread
                                    }
                                    while (bytesRead > 0);
                                }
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
