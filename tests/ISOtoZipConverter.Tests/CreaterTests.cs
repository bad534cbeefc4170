/*
 * Runs ISOExtracter, ZIPCreater and TarCreater directly, without the form. Each worker is built by
 * type name through reflection, its Finished and ExceptionOccured events are hooked, and its start
 * method is invoked, after which the test blocks until one of those events fires. The cases cover
 * extracting over a longer existing file, byte counts past the 32-bit range, and gzip output for
 * tar.
 */
using System;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;
using static ISOtoZipConverter.Tests.FormDriver;

namespace ISOtoZipConverter.Tests
{
    /// <summary>
    /// Runs the extracter and the creaters as frmMain does: events attached, then started.
    /// </summary>
    public class CreaterTests
    {
        [Fact]
        public void ExtractingOverALongerFileKeepsOnlyTheImageBytes()
        {
            string folder = NewFolder();
            string isoFile = MakeImage(folder, "README.TXT", "short");
            string extractFolder = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
            // The old text is longer than the image's, so an extract that wrote over it without
            // truncating would leave its tail, reading "shorth longer old text".
            File.WriteAllText(Path.Combine(extractFolder, "README.TXT"), "a much longer old text");
            ISOExtracter extracter = new ISOExtracter(isoFile, extractFolder);

            Run(extracter, "Extract");

            Assert.Equal("short", File.ReadAllText(Path.Combine(extractFolder, "README.TXT")));
        }

        [Fact]
        public void ZipCountsBytesBeyondTwoGigabytes()
        {
            string folder = NewFolder();
            // 2200 MiB is 2,306,867,200 bytes, above int.MaxValue of 2,147,483,647, so a 32-bit
            // count would wrap.
            long length = 2200L * 1024 * 1024;
            // A sparse file: the bytes are read and packed, but take no room on disk
            using (FileStream zeros = File.Create(Path.Combine(folder, "ZEROS.BIN")))
                zeros.SetLength(length);
            // The archive goes into a second new folder so that it is not inside the folder being
            // packed.
            object zipCreater = New("ZIPCreater", Path.Combine(NewFolder(), "zeros.zip"), folder);

            Run(zipCreater, "Compress");

            // BytesAdded is read by reflection and widened with Convert.ToInt64, whatever integer
            // type it has.
            Assert.Equal(length, Convert.ToInt64(zipCreater.GetType().GetProperty("BytesAdded").GetValue(zipCreater)));
        }

        [Fact]
        public void TarAskedForGzipIsGzipped()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "README.TXT"), "Read me");
            string tarFile = Path.Combine(NewFolder(), "out.tar.gz");
            Type tarCreaterType = typeof(frmMain).Assembly.GetType("ISOtoZipConverter.TarCreater");
            // Compression is a nested enum found by name, so its Gzip value is parsed from a
            // string.
            object tarCreater = New("TarCreater", tarFile, folder, Enum.Parse(tarCreaterType.GetNestedType("Compression"), "Gzip"));

            Run(tarCreater, "Compress");

            // The tar entry can only be read through the gzip stream if the file really was
            // gzipped.
            using (TarInputStream tar = new TarInputStream(new GZipInputStream(File.OpenRead(tarFile)), System.Text.Encoding.ASCII))
                Assert.Equal("README.TXT", tar.GetNextEntry().Name);
        }

        static object New(string typeName, params object[] args)
        {
            // Looks the type up by name in the program's assembly and calls the constructor that
            // matches args.
            return Activator.CreateInstance(typeof(frmMain).Assembly.GetType("ISOtoZipConverter." + typeName), args);
        }

        // Starts the worker and waits for Finished; an ExceptionOccured fails the test
        static void Run(object worker, string start)
        {
            ManualResetEvent finished = new ManualResetEvent(false);
            // The error handler writes this before it sets the event, so the value is visible once
            // WaitOne returns.
            Exception error = null;
            // Both handlers are attached before the start method runs, so a worker that ends at
            // once is still caught.
            worker.GetType().GetEvent("Finished").AddEventHandler(worker, new FinishEventHandler((sender, e) => finished.Set()));
            worker.GetType().GetEvent("ExceptionOccured").AddEventHandler(worker, new ExceptionOccuredHandler((sender, e) => { error = e.ExceptionData; finished.Set(); }));
            worker.GetType().GetMethod(start).Invoke(worker, null);
            // A worker that raises neither event within two minutes fails here instead of hanging
            // the run.
            Assert.True(finished.WaitOne(TimeSpan.FromMinutes(2)));
            Assert.Null(error);
        }
    }
}
