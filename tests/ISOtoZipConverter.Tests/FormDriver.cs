using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DiscUtils.Iso9660;
using ISOtoZipConverter;
using Xunit;

// The tests share one display and the user's temp folder, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ISOtoZipConverter.Tests
{
    /// <summary>
    /// Drives frmMain as a user would: its dialogs' results are set and its handlers called.
    /// </summary>
    static class FormDriver
    {
        public static frmMain NewForm()
        {
            // The program starts from its output folder, where folder.ico lies
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return new frmMain();
        }

        public static T Get<T>(frmMain form, string name)
        {
            return (T)typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static void Call(frmMain form, string name, params object[] args)
        {
            typeof(frmMain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        public static void OpenImage(frmMain form, string isoFile)
        {
            Get<OpenFileDialog>(form, "dlgOpenISOImage").FileName = isoFile;
            Call(form, "dlgOpenISOImage_FileOk", form, new System.ComponentModel.CancelEventArgs());
        }

        public static string State(frmMain form)
        {
            return Get<Label>(form, "lblProgressState").Text;
        }

        // Pumps the form's messages until done() holds, or the time is up
        public static bool PumpUntil(Func<bool> done, int seconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        /// <summary>
        /// Closes the next message box shown on any thread and gives its caption.
        /// </summary>
        public static Func<string> CatchMessageBox()
        {
            string caught = null;
            Thread watcher = new Thread(() =>
            {
                while (caught == null)
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open is frmMain || !open.Visible)
                            continue;
                        caught = open.Text;
                        open.BeginInvoke(new MethodInvoker(open.Close));
                        break;
                    }
                    Thread.Sleep(50);
                }
            });
            watcher.IsBackground = true;
            watcher.Start();
            return () => caught;
        }

        /// <summary>
        /// Writes a plain ISO 9660 image, without Joliet, whose file names end in ";1" as
        /// genisoimage writes them.
        /// </summary>
        public static string MakeImage(string folder, params string[] namesAndContents)
        {
            CDBuilder builder = new CDBuilder();
            builder.UseJoliet = false;
            builder.VolumeIdentifier = "TEST";
            for (int i = 0; i < namesAndContents.Length; i += 2)
                builder.AddFile(namesAndContents[i] + ";1", System.Text.Encoding.ASCII.GetBytes(namesAndContents[i + 1]));
            string isoFile = Path.Combine(folder, "disc.iso");
            builder.Build(isoFile);
            return isoFile;
        }

        /// <summary>
        /// Writes an image of one file of random data, large enough to be stopped while it is
        /// extracted or packed.
        /// </summary>
        public static string MakeLargeImage(string folder)
        {
            byte[] data = new byte[40 * 1024 * 1024];
            new Random(1).NextBytes(data);
            CDBuilder builder = new CDBuilder();
            builder.AddFile("BIG.BIN", data);
            string isoFile = Path.Combine(folder, "big.iso");
            builder.Build(isoFile);
            return isoFile;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "isotest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
