/*
 * Compresses a folder into a 7z archive with the SevenZipSharp library on a worker thread, and
 * keeps the last reported percentage. Compress starts the thread. StopCompress sets the exiting
 * flag and waits for the thread. The progress callback turns that flag into a cancel request at
 * the next progress event. Finished is raised only when compression returns without the flag set,
 * and any exception goes to ExceptionOccured.
 */
using System;
using System.Threading;
using System.IO;
using SevenZip;

namespace ISOtoZipConverter
{
    class SevenZipCreater
    {
        private int percentDone = 0;
        public long PercentDone
        {
            get { return percentDone; }
        }

        private String targetFile = null;
        private String sourceFolder = null;
        private Thread thread = null;
        private bool exiting = false;

        public SevenZipCreater(String targetFile, String sourceFolder)
        {
            this.targetFile = targetFile;
            this.sourceFolder = sourceFolder;
        }

        public void Compress()
        {
            thread = new Thread(new ThreadStart(compressFolder));
            thread.Start();
        }

        public void StopCompress()
        {
            try
            {
                exiting = true;
                // Join blocks until the worker sees the flag in a progress callback and cancels,
                // or until it finishes on its own.
                thread.Join();
            }
            catch (Exception e)
            {
                ExceptionOccured(this, new ExceptionEventArgs(e));
            }
        }

        //procedure which run in new thread and compress file
        private void compressFolder()
        {
            try{
                Stream stream = File.Create(targetFile);
                SevenZipCompressor szc = new SevenZipCompressor();
                szc.ArchiveFormat = OutArchiveFormat.SevenZip;
                szc.CompressionLevel = CompressionLevel.Normal;
                szc.CompressionMode = CompressionMode.Create;
                szc.ScanOnlyWritable = true;
                szc.IncludeEmptyDirectories = true;
                // Synchronous events run the callback during compression, so its e.Cancel reaches
                // the running operation.
                szc.EventSynchronization = EventSynchronizationStrategy.AlwaysSynchronous;
                szc.Compressing += new EventHandler<ProgressEventArgs>(compressor_Compressing);

                // Disposing stream closes the file after a throw or a cancel too
                using (stream)
                    szc.CompressDirectory(sourceFolder, stream);

                // A run stopped through StopCompress skips Finished, so success is reported only
                // for an uncancelled run.
                if (!exiting) Finished(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                ExceptionOccured(this, new ExceptionEventArgs(e));
            }
        }

        //calback procedure which client when updating percent of compressing
        private void compressor_Compressing(object sender, ProgressEventArgs e)
        {
            // Each progress event overwrites the stored value, for example 42 stays readable
            // through PercentDone until the next event.
            percentDone = e.PercentDone;
            //if stop command came stop influence on target file
            if (exiting)
            {
                e.Cancel = true;
            }
        }

        public event FinishEventHandler Finished;
        public event ExceptionOccuredHandler ExceptionOccured;
    }
}
