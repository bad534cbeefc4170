using System;
using System.IO;
using System.Threading;
using DiscUtils;
using DiscUtils.Iso9660;

namespace ISOtoZipConverter
{
    /// <summary>
    /// Unpacks one ISO image on a single background thread. Finished and ExceptionOccured are
    /// raised on that thread and invoked without a null check, so a handler is expected on each
    /// before Extract, and UI handlers have to marshal back to their own thread.
    /// </summary>
    public class ISOExtracter
    {
        // Events
        public event FinishEventHandler Finished;
        /// <summary>
        /// A failing file or folder is reported here and the run goes on with the rest, so one run
        /// can raise this several times and still raise Finished.
        /// </summary>
        public event ExceptionOccuredHandler ExceptionOccured;

        // Number of files extracted so far
        public int FilesRead { get => filesRead; set => filesRead = value; }
        // Number of bytes extracted so far
        public long BytesRead { get => bytesRead; set => bytesRead = value; }

        // Only to track the progress in the progress bar.
        private long bytesRead = 0;
        //Only to track the progress in the progress bar.
        private int filesRead = 0;

        // Source and target folders/files
        private string isoFile = null;
        private string extractFolder = null;
        // Thread to extract the iso to do this in background
        private Thread thread = null;
        // To stop the thread
        private bool exiting = false;

        /// <summary>
        /// This function extracts all of his passed iso images into the given folder.
        /// </summary>
        /// <param name="isoFile"> This is the path of the iso file</param>
        /// <param name="extractFolder"> This is the path of the extracted folder</param>
        public ISOExtracter(string isoFile, string extractFolder)
        {
            this.isoFile = isoFile;
            this.extractFolder = extractFolder;
        }
        /// <summary>
        /// This extract function is used to extract the given isoimage
        /// </summary>
        public void Extract()
        {
            // Errors from creating or starting the thread are reported through ExceptionOccured
            // and never thrown to the caller.
            try
            {
                // Start background thread" to extract the file
                thread = new Thread(copyFilesfromISO);
                thread.Start();
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }
        /// <summary>
        /// This function stops the extracting process
        /// </summary>
        public void StopExtract()
        {
            try
            {
                // Stop the thread
                exiting = true;
                // Blocks until the worker sees the flag, which is checked only between entries, so
                // a file being copied is written to its end first. Before Extract, thread is null
                // and the resulting exception goes to ExceptionOccured. After a stop Finished is
                // not raised.
                thread.Join();
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }

        /// <summary>
        /// This function copys the input to the output stream
        /// </summary>
        /// <param name="input">This is the source streem </param>
        /// <param name="output">This is the target stream </param>
        private void CopyStream(Stream input, Stream output)
        {
            try
            {
                //parameter for buffer
                byte[] buffer = new byte[8192];

                //number of bytes read from stream
                int bytesRead;
                //while there are bytes in the stream
                while ((bytesRead=input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, bytesRead);//writes the buffer to the output file
                    // "this." is needed because the local bytesRead hides the field; without it
                    // the total would never grow.
                    this.bytesRead += bytesRead;//adds the bytes read
                }
                // Counted only after the whole stream is copied. An empty file still counts as
                // one, and a copy that fails midway leaves its bytes counted but not the file.
                filesRead++;//incriments the files read by 1
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }
        /// <summary>
        /// This function copies on iso file to folder.
        /// </summary>
        /// <param name="file">The path of the file</param>
        /// <param name="fileToCreate">File that is beign created.</param>
        /// <param name="fi">DiscFileInfo so the isoreader understands that this is a iso file</param>
        /// <param name="iso">The CDReader that reads the file</param>
        private void doCopyFile(string file, string fileToCreate, DiscFileInfo fi, CDReader iso)
        {
            // Correct for the ;1 in cdrom names
            if (file.EndsWith(";1")) file = file.Substring(0, file.Length - 2);
            if (fileToCreate.EndsWith(";1")) fileToCreate = fileToCreate.Substring(0, fileToCreate.Length - 2);
            // An entry whose resolved target leaves the extract folder is reported and skipped,
            // and the remaining files are still copied.
            try
            {
                // The target must lie inside the extract folder
                if (!IsInsideFolder(extractFolder, fileToCreate))
                    throw new IOException("Entry lies outside the extract folder: " + file);
                //opens isoFile
                using (Stream isoFileStream = iso.OpenFile(file, FileMode.Open))
                //creates file to save it to
                using (Stream extractFileStream = File.Create(fileToCreate)) {
                    CopyStream(isoFileStream, extractFileStream);//copies isoFileStream into FIleStream
                }
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }
        /// <summary>
        /// This function copys a folder in a isofile into a specified folder
        /// </summary>
        /// <param name="iso"> The iso reader object </param>
        /// <param name="baseDirectory"> The folder where the folders and files are copied to.</param>
        /// <param name="parent"> the source folder with is copied.</param>
        /// <param name="recursive"> checks if also the folders in the folder are copied</param>
        //This funktion copys the folders and calles doCopyFile for each file
        private void doCopyFilesfromISO(CDReader iso, string baseDirectory, string parent = "\\", bool recursive = true)
        {
            // Depth first: every subfolder is finished before the files of parent, so the root's
            // own files are copied last.
            try
            {
                // Check if it has folders
                if (recursive)
                {
                    // Check what folders there are
                    string[] directories = iso.GetDirectories(parent);
                    // Paths from GetDirectories and GetFiles start at the image root, e.g. "\A\B",
                    // so baseDirectory stays the same at every depth.
                    foreach (string directory in directories)
                    {
                        // if so exposed voariable exiting is true then exit 
                        if (!exiting)
                        {
                            // A folder failing the check throws to this level's catch, which skips
                            // the rest of parent (its later subfolders and all its files) and
                            // reports it once.
                            string directoryToCreate = baseDirectory + "\\" + directory;
                            // The folder must lie inside the extract folder
                            if (!IsInsideFolder(baseDirectory, directoryToCreate))
                                throw new IOException("Entry lies outside the extract folder: " + directory);
                            // Create those folders
                            System.IO.Directory.CreateDirectory(directoryToCreate);
                            //copyfile to newly created folders
                            doCopyFilesfromISO(iso, baseDirectory, directory, true);
                        }
                        else
                            return;
                    }
                }
                // Copys all the files in the folder
                // So it copys the root folder first then the other folders recursively
                string[] files = iso.GetFiles(parent);
                foreach (string file in files)
                {
                    // if so exposed voariable exiting is true then exit 
                    if (!exiting)
                    {
                        // No separator is added because file already starts with one: "C:\out" +
                        // "\A\x.txt" gives "C:\out\A\x.txt".
                        string fileToCreate = baseDirectory + file;
                        var fi = iso.GetFileInfo(Path.Combine(parent, file));
                        doCopyFile(file, fileToCreate, fi, iso);
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }
        /// <summary>
        /// Checks whether a path resolves to a location below the given folder
        /// </summary>
        private static bool IsInsideFolder(string baseDirectory, string path)
        {
            // The trailing separator keeps a sibling such as "C:\out2" from matching the root
            // "C:\out\", and GetFullPath collapses ".." segments before the compare. The folder
            // itself, "C:\out", does not match, and a null base resolves to the root of the
            // current drive.
            string root = Path.GetFullPath((baseDirectory ?? "") + "\\");
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// This function is the function that is called in the background thread which extracts all files
        /// </summary>

        //This funktion loads an iso and extracts all files
        private void copyFilesfromISO()
        {
            try
            {
                // true lets CDReader use Joliet names where the image has them. The image stays
                // open until all copying ends, and Finished fires only after it is closed and only
                // when no stop was requested.
                using (Stream isoStream = File.OpenRead(isoFile)) {
                    // Open the CDROM reader
                    CDReader iso = new CDReader(isoStream, true);
                    // Start the reading process
                    doCopyFilesfromISO(iso, extractFolder);
                }
                // Rais the finished event when it is finished
                if (!exiting) Finished(this, EventArgs.Empty);

            }
            catch (ThreadAbortException)
            {
                //stops the thread
            }
            catch (Exception ex)
            {
                // If there is an error then the error event will be raised
                ExceptionOccured(this, new ExceptionEventArgs(ex));
            }
        }
    }
}
