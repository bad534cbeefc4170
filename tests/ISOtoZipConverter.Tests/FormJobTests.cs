/*
 * Tests frmMain end to end through FormDriver. The covered actions are opening an image, which
 * fills the text boxes and the tree; expanding folders; choosing an output format, which rewrites
 * the extension; converting to zip, 7z or tar; stopping a job midway; and the error boxes. Tests
 * that wait for message boxes or a finished job first show the form, then pump messages until the
 * box appears or the state label reads the expected text. The archives are listed back through
 * SharpZipLib for zip and tar, and through the 7z command for 7z.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using static ISOtoZipConverter.Tests.FormDriver;

namespace ISOtoZipConverter.Tests
{
    public class FormJobTests
    {
        /// <summary>
        /// Pairs of name and content, as MakeImage takes them. The backslash paths put files into
        /// DOCS and DOCS\SUB, so the root holds two files and one folder, and there are four files
        /// in all.
        /// </summary>
        static readonly string[] Files = { "README.TXT", "Read me", "NOTES.TXT", "notes", "DOCS\\NUMBERS.CSV", "1,2", "DOCS\\SUB\\DEEP.MD", "# deep" };

        [Fact]
        public void StartShowsIconTreeAndLink()
        {
            using (frmMain form = NewForm())
            {
                Assert.NotNull(form.Icon);
                // Before any image is opened, the tree's list holds one icon, which
                // OpenImageFillsBoxesAndTree later finds on a folder node at index 0.
                Assert.Single(Get<TreeView>(form, "tvISOContents").ImageList.Images);
                Assert.Equal("http://www.vendor-site.example/", Get<LinkLabel>(form, "linkLabel1").Text);
            }
        }

        [Fact]
        public void OpenImageFillsBoxesAndTree()
        {
            string folder = NewFolder();
            string isoFile = MakeImage(folder, Files);
            using (frmMain form = NewForm())
            {
                OpenImage(form, isoFile);

                Assert.Equal(isoFile, Get<TextBox>(form, "txtISOImage").Text);
                // With no format changed, the suggested output sits beside the image under its
                // name, with .zip.
                Assert.Equal(Path.Combine(folder, "disc.zip"), Get<TextBox>(form, "txtOutputFile").Text);
                // The tree has one root node, named after the image file.
                TreeNode root = Get<TreeView>(form, "tvISOContents").Nodes.Cast<TreeNode>().Single();
                Assert.Equal("disc.iso", root.Text);
                // MakeImage stores names with ";1", yet the keys are the bare names, so the tree
                // shows them without the version suffix.
                Dictionary<string, int> icons = root.Nodes.Cast<TreeNode>().ToDictionary(node => node.Text, node => node.ImageIndex);
                Assert.Equal(new[] { "DOCS", "NOTES.TXT", "README.TXT" }, icons.Keys.OrderBy(name => name));
                Assert.Equal(0, icons["DOCS"]);
                // Files of one type share one icon, after the folder icon
                Assert.True(icons["README.TXT"] > 0);
                Assert.Equal(icons["README.TXT"], icons["NOTES.TXT"]);
            }
        }

        [Fact]
        public void OpeningAFileThatIsNoImageShowsErrorBox()
        {
            // A text file that only has an .iso extension.
            string notImage = Path.Combine(NewFolder(), "notes.iso");
            File.WriteAllText(notImage, "not an image");
            using (frmMain form = NewForm())
            {
                form.Show();
                System.Func<string> messageBox = CatchMessageBox();

                OpenImage(form, notImage);

                // The watcher closes the box through BeginInvoke, which only runs while messages
                // are handled, so they are pumped here.
                Assert.True(PumpUntil(() => messageBox() != null));
                Assert.Equal("Error!", messageBox());
                // A failed open leaves the tree empty.
                Assert.Empty(Get<TreeView>(form, "tvISOContents").Nodes);
            }
        }

        [Fact]
        public void ExpandingAFolderListsItOnce()
        {
            string isoFile = MakeImage(NewFolder(), Files);
            using (frmMain form = NewForm())
            {
                OpenImage(form, isoFile);
                TreeNode docs = Get<TreeView>(form, "tvISOContents").Nodes[0].Nodes.Cast<TreeNode>().Single(node => node.Text == "DOCS");

                // Expanding twice must not add DOCS's children a second time.
                for (int i = 0; i < 2; i++)
                    Call(form, "tvISOContents_BeforeExpand", form, new TreeViewCancelEventArgs(docs, false, TreeViewAction.Expand));

                // Only direct children are listed; DEEP.MD stays under SUB until SUB is expanded.
                Assert.Equal(new[] { "NUMBERS.CSV", "SUB" }, docs.Nodes.Cast<TreeNode>().Select(node => node.Text).OrderBy(name => name));
            }
        }

        [Theory]
        [InlineData("out.7z", "rdoOutput7Zip")]
        [InlineData("out.tar", "rdoOutputTarBall")]
        [InlineData("out.zip", "rdoOutputZip")]
        public void SavedNameChecksItsFormat(string fileName, string radioButton)
        {
            using (frmMain form = NewForm())
            {
                // Starts from a format other than the one the name asks for: tar is checked for a
                // .zip name and unchecked otherwise, so the FileOk handler has to make the switch
                // itself.
                Get<RadioButton>(form, "rdoOutputTarBall").Checked = fileName.EndsWith(".zip");
                Get<SaveFileDialog>(form, "dlgSaveFile").FileName = Path.Combine(NewFolder(), fileName);
                // The handler reads the name that was set on the dialog above.
                Call(form, "dlgSaveFile_FileOk", form, new System.ComponentModel.CancelEventArgs());

                Assert.True(Get<RadioButton>(form, radioButton).Checked);
                Assert.EndsWith(fileName, Get<TextBox>(form, "txtOutputFile").Text);
            }
        }

        [Fact]
        public void CheckingAFormatRewritesTheExtension()
        {
            string isoFile = MakeImage(NewFolder(), Files);
            using (frmMain form = NewForm())
            {
                OpenImage(form, isoFile);
                TextBox output = Get<TextBox>(form, "txtOutputFile");

                // Each checked format rewrites only the extension of the suggested output name:
                // disc.tar, then disc.7z, then disc.zip.
                Get<RadioButton>(form, "rdoOutputTarBall").Checked = true;
                Assert.EndsWith("disc.tar", output.Text);
                Get<RadioButton>(form, "rdoOutput7Zip").Checked = true;
                Assert.EndsWith("disc.7z", output.Text);
                Get<RadioButton>(form, "rdoOutputZip").Checked = true;
                Assert.EndsWith("disc.zip", output.Text);

                // An image opened next keeps the checked format's extension
                Get<RadioButton>(form, "rdoOutputTarBall").Checked = true;
                // Reopening the same image builds the name again, and it must take tar's extension
                // rather than zip's.
                OpenImage(form, isoFile);
                Assert.EndsWith("disc.tar", output.Text);
            }
        }

        [Theory]
        [InlineData("rdoOutputZip", ".zip")]
        [InlineData("rdoOutput7Zip", ".7z")]
        [InlineData("rdoOutputTarBall", ".tar")]
        public void ConvertPacksEveryFileUnderItsName(string radioButton, string extension)
        {
            string folder = NewFolder();
            string isoFile = MakeImage(folder, Files);
            // An output that exists already is kept, and the archive gets "-1"
            File.WriteAllText(Path.Combine(folder, "disc" + extension), "keep");
            using (frmMain form = NewForm())
            {
                form.Show();
                OpenImage(form, isoFile);
                Get<RadioButton>(form, radioButton).Checked = true;

                // The click starts the job and returns, so the temp folder is read at once and
                // checked after the job ends.
                Call(form, "btnConvert_Click", form, System.EventArgs.Empty);
                string tempFolder = Get<string>(form, "currentOutputFolder");

                // The failure message is the label's last state, showing where the job stopped.
                Assert.True(PumpUntil(() => State(form) == "Completed Successfully!"), State(form));
                // "disc" plus the extension is taken, so the new archive is named "disc-1" plus
                // the extension.
                string archive = Path.Combine(folder, "disc-1" + extension);
                // Names use forward slashes and have no ";1". Zip and tar are listed with every
                // entry, so they must hold no folder entries; for 7z, ListFiles drops folder
                // entries.
                Assert.Equal(new[] { "DOCS/NUMBERS.CSV", "DOCS/SUB/DEEP.MD", "NOTES.TXT", "README.TXT" }, ListFiles(archive).OrderBy(name => name));
                Assert.Equal("keep", File.ReadAllText(Path.Combine(folder, "disc" + extension)));
                // The extraction folder is removed once the job completes.
                Assert.False(Directory.Exists(tempFolder));
            }
        }

        [Fact]
        public void ConvertReadsAnImageThatAnotherReaderHoldsOpen()
        {
            string folder = NewFolder();
            string isoFile = MakeImage(folder, Files);
            // This stream lets others only read, so the conversion must open the image for reading
            // and share it with this reader.
            using (frmMain form = NewForm())
            using (new FileStream(isoFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                form.Show();
                OpenImage(form, isoFile);

                Call(form, "btnConvert_Click", form, System.EventArgs.Empty);

                Assert.True(PumpUntil(() => State(form) == "Completed Successfully!"), State(form));
                // With no format chosen, the output is disc.zip beside the image, and it holds all
                // four files.
                Assert.Equal(4, ListFiles(Path.Combine(folder, "disc.zip")).Count());
            }
        }

        [Fact]
        public void StopWhilePackingRemovesTempFolderAndArchive()
        {
            string folder = NewFolder();
            // The 40 MiB image keeps the job running long enough for the stop to land during it.
            string isoFile = MakeLargeImage(folder);
            using (frmMain form = NewForm())
            {
                form.Show();
                OpenImage(form, isoFile);
                // 7z packing reports progress as it goes, which gives the stop a point to take
                // effect.
                Get<RadioButton>(form, "rdoOutput7Zip").Checked = true;
                Call(form, "btnConvert_Click", form, System.EventArgs.Empty);
                string tempFolder = Get<string>(form, "currentOutputFolder");
                // Waits for "Converting..." so that the stop comes after extraction has begun
                // packing rather than during it.
                Assert.True(PumpUntil(() => State(form) == "Converting..."), State(form));

                // The asserts below run right after the call, with no pumping, so the stop must
                // finish its cleanup before it returns.
                Call(form, "btnStop_Click", form, System.EventArgs.Empty);

                Assert.Equal("Operation Stopped!", State(form));
                Assert.False(File.Exists(Path.Combine(folder, "big.7z")));
                Assert.False(Directory.Exists(tempFolder));
                // After the stop, Convert is enabled again so another job can start.
                Assert.True(Get<Button>(form, "btnConvert").Enabled);
            }
        }

        [Fact]
        public void StopWhileExtractingRemovesTempFolder()
        {
            string folder = NewFolder();
            string isoFile = MakeLargeImage(folder);
            using (frmMain form = NewForm())
            {
                form.Show();
                OpenImage(form, isoFile);

                Call(form, "btnConvert_Click", form, System.EventArgs.Empty);
                string tempFolder = Get<string>(form, "currentOutputFolder");
                // Stops right after the click, with no pumping, so the job is still extracting.
                Call(form, "btnStop_Click", form, System.EventArgs.Empty);

                Assert.Equal("Operation Stopped!", State(form));
                Assert.False(Directory.Exists(tempFolder));
                // Packing never began, so no archive exists.
                Assert.False(File.Exists(Path.Combine(folder, "big.zip")));
            }
        }

        [Fact]
        public void ConvertWithoutImageAsksForBothFiles()
        {
            using (frmMain form = NewForm())
            {
                form.Show();
                System.Func<string> messageBox = CatchMessageBox();

                // Neither an image nor an output name is set.
                Call(form, "btnConvert_Click", form, System.EventArgs.Empty);

                Assert.True(PumpUntil(() => messageBox() != null));
                Assert.Equal("File Not Selected", messageBox());
                // The state label stays empty, so no job was started.
                Assert.Equal("", State(form));
            }
        }

        [Fact]
        public void PackingErrorShowsErrorBoxAndResetsForm()
        {
            string folder = NewFolder();
            string isoFile = MakeImage(folder, Files);
            using (frmMain form = NewForm())
            {
                form.Show();
                OpenImage(form, isoFile);
                // The output folder is gone by the time the archive is created
                Get<TextBox>(form, "txtOutputFile").Text = Path.Combine(folder, "gone", "disc.zip");
                System.Func<string> messageBox = CatchMessageBox();

                Call(form, "btnConvert_Click", form, System.EventArgs.Empty);

                // Waits for both the box and the label reset to empty, since the error box and the
                // reset may not come at the same moment.
                Assert.True(PumpUntil(() => messageBox() != null && State(form) == ""), State(form));
                Assert.Equal("Error!", messageBox());
                Assert.True(Get<Button>(form, "btnConvert").Enabled);
                // The form is back in its idle state: Convert is on and Stop is off.
                Assert.False(Get<Button>(form, "btnStop").Enabled);
            }
        }

        /// <summary>
        /// Picks the reader by the archive's extension; anything that is neither .zip nor .tar is
        /// listed as 7z.
        /// </summary>
        static IEnumerable<string> ListFiles(string archive)
        {
            if (archive.EndsWith(".zip"))
            {
                using (ZipFile zip = new ZipFile(archive))
                    return zip.Cast<ZipEntry>().Select(entry => entry.Name).ToList();
            }
            if (archive.EndsWith(".tar"))
            {
                List<string> names = new List<string>();
                // Reads entries in order until GetNextEntry gives null at the archive's end.
                using (TarInputStream tar = new TarInputStream(File.OpenRead(archive), System.Text.Encoding.ASCII))
                    for (TarEntry entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
                        names.Add(entry.Name);
                return names;
            }
            // 7z -slt lists each entry's path and attributes, "D" for a folder
            ProcessStartInfo startInfo = new ProcessStartInfo("7z", "l -slt \"" + archive + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            string[] entries;
            using (Process process = Process.Start(startInfo))
                entries = process.StandardOutput.ReadToEnd().Split(new[] { "\nPath = " }, System.StringSplitOptions.None).Skip(2).ToArray();
            // The first line of each piece is the entry's path. Trim strips the line end, and
            // pieces whose attributes hold D, which are folders, are left out.
            return entries.Where(entry => !entry.Contains("Attributes = D")).Select(entry => entry.Split('\n')[0].Trim());
        }
    }
}
