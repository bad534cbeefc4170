/*
 * Opens an ISO 9660 image, shows its directory tree, and converts it to a Zip, 7-Zip or tar
 * archive in two stages: the image is extracted into a fresh temporary folder, then that folder is
 * compressed into the chosen output file. Convert starts an ISOExtracter, whose Finished event
 * builds the creator matching the checked format button, and that creator's Finished event deletes
 * the temporary folder. The shared field currentState records the stage, and ChangeState turns it
 * into control states, going through Invoke when an event arrives off the UI thread. A timer polls
 * the running extractor or creator for progress, while Stop halts the current stage and removes
 * what it has written.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Etier.IconHelper;

namespace ISOtoZipConverter
{
    public class frmMain : System.Windows.Forms.Form
	{

		#region Controls
		private System.Windows.Forms.GroupBox grpImageOptions;
		private System.Windows.Forms.Button btnSelectISOImage;
		private System.Windows.Forms.TextBox txtISOImage;
		private System.Windows.Forms.Label lblSelectImage;
		private System.Windows.Forms.OpenFileDialog dlgOpenISOImage;
		private System.Windows.Forms.Timer progressTimer;
		private System.Windows.Forms.SaveFileDialog dlgSaveFile;
		private System.Windows.Forms.GroupBox grpConvert;
		private System.Windows.Forms.RadioButton rdoOutputZip;
		private System.Windows.Forms.RadioButton rdoOutput7Zip;
		private System.Windows.Forms.Label lblOutputType;
		private System.Windows.Forms.Label lblProgressVal;
		private System.Windows.Forms.Label lblCompressProgress;
		private System.Windows.Forms.ProgressBar progress;
		private System.Windows.Forms.Button btnConvert;
		private System.Windows.Forms.Button btnOutputFile;
		private System.Windows.Forms.TextBox txtOutputFile;
		private System.Windows.Forms.Label lblOutputFile;
		private System.Windows.Forms.Label lblProgressState;
		private System.Windows.Forms.Button btnStop;
		private System.Windows.Forms.RadioButton rdoOutputTarBall;
		private System.Windows.Forms.TreeView tvISOContents;
		private System.Windows.Forms.Label lblImageContents;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.ComponentModel.IContainer components = null;
		#endregion

		#region Class Variables
		/// <summary>
		/// Length in bytes of the selected image, set when Convert is pressed; the byte-based
		/// progress percentages divide by it, and the reset states put it back to 0.
		/// </summary>
		long fileSize=0;
		int fileCount=0;
		ImageList iconList=new ImageList();
		IconListManager iconListManager;
		/// <summary>
		/// The extractor and creators are created fresh for each run and set back to null by the
		/// Starting and ConvertingComplete branches of ChangeState, so a non-null creator in the
		/// timer means that stage has begun.
		/// </summary>
		ISOExtracter extractor=null;
		RARCreater rarCreater=null;
		ZIPCreater zipCreater=null;
		TarCreater tarCreater=null;
		SevenZipCreater sevenZipCreater=null;
		/// <summary>
		/// Temporary folder holding the extracted image for the current run; compresserFinished and
		/// Stop delete it along with everything inside.
		/// </summary>
		string currentOutputFolder=null;
		/// <summary>
		/// Stage of the run, written by the handlers and then rendered by ChangeState.
		/// </summary>
		States currentState=States.Starting;

		/// <summary>
		/// ChangeState changes controls only for Starting, Extracting, ExtractingComplete,
		/// Converting, ConvertingComplete, ExtractStopping and ConvertStopping; for the other
		/// values it leaves the form as it is.
		/// </summary>
		enum States
		{
			FileSelected,
			FolderSelected,
			Extracting,
			ExtractingComplete,
			ExtractStopping,
			Converting,
			ConvertingComplete,
			ConvertStopping,
			CleaningUp,
			Finished,
			Starting
		}
		#endregion

		#region Constructors
		public frmMain()
		{
			InitializeComponent();
			iconList.ColorDepth=ColorDepth.Depth32Bit;
			iconList.ImageSize=new Size(16,16);
			iconListManager=new IconListManager(iconList,Etier.IconHelper.IconReader.IconSize.Small);
			// Directory nodes are built with image index 0, and this is the first image the
			// constructor adds; the relative path is resolved against the process's current
			// directory.
			Image newIcon=Image.FromFile(@"folder.ico");
			iconList.Images.Add(newIcon);
			tvISOContents.ImageList=iconList;
		}

		#endregion

		#region Windows Form Designer generated code
		protected override void Dispose(bool disposing)
		{
			if (disposing && components!=null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
			this.grpImageOptions = new System.Windows.Forms.GroupBox();
			this.btnSelectISOImage = new System.Windows.Forms.Button();
			this.txtISOImage = new System.Windows.Forms.TextBox();
			this.lblSelectImage = new System.Windows.Forms.Label();
			this.dlgOpenISOImage = new System.Windows.Forms.OpenFileDialog();
			this.progressTimer = new System.Windows.Forms.Timer(this.components);
			this.dlgSaveFile = new System.Windows.Forms.SaveFileDialog();
			this.grpConvert = new System.Windows.Forms.GroupBox();
			this.rdoOutputTarBall = new System.Windows.Forms.RadioButton();
			this.lblProgressState = new System.Windows.Forms.Label();
			this.btnStop = new System.Windows.Forms.Button();
			this.rdoOutputZip = new System.Windows.Forms.RadioButton();
			this.rdoOutput7Zip = new System.Windows.Forms.RadioButton();
			this.lblOutputType = new System.Windows.Forms.Label();
			this.lblProgressVal = new System.Windows.Forms.Label();
			this.lblCompressProgress = new System.Windows.Forms.Label();
			this.progress = new System.Windows.Forms.ProgressBar();
			this.btnConvert = new System.Windows.Forms.Button();
			this.btnOutputFile = new System.Windows.Forms.Button();
			this.txtOutputFile = new System.Windows.Forms.TextBox();
			this.lblOutputFile = new System.Windows.Forms.Label();
			this.tvISOContents = new System.Windows.Forms.TreeView();
			this.lblImageContents = new System.Windows.Forms.Label();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.grpImageOptions.SuspendLayout();
			this.grpConvert.SuspendLayout();
			this.SuspendLayout();
			// 
			// grpImageOptions
			// 
			this.grpImageOptions.Controls.Add(this.btnSelectISOImage);
			this.grpImageOptions.Controls.Add(this.txtISOImage);
			this.grpImageOptions.Controls.Add(this.lblSelectImage);
			this.grpImageOptions.Location = new System.Drawing.Point(12, 12);
			this.grpImageOptions.Name = "grpImageOptions";
			this.grpImageOptions.Size = new System.Drawing.Size(563, 75);
			this.grpImageOptions.TabIndex = 0;
			this.grpImageOptions.TabStop = false;
			this.grpImageOptions.Text = "ISO Image";
			// 
			// btnSelectISOImage
			// 
			this.btnSelectISOImage.Location = new System.Drawing.Point(451, 28);
			this.btnSelectISOImage.Name = "btnSelectISOImage";
			this.btnSelectISOImage.Size = new System.Drawing.Size(96, 23);
			this.btnSelectISOImage.TabIndex = 2;
			this.btnSelectISOImage.Text = "Open Image...";
			this.btnSelectISOImage.UseVisualStyleBackColor = true;
			this.btnSelectISOImage.Click += new System.EventHandler(this.btnSelectISOImage_Click);
			// 
			// txtISOImage
			// 
			this.txtISOImage.BackColor = System.Drawing.SystemColors.Window;
			this.txtISOImage.Location = new System.Drawing.Point(118, 29);
			this.txtISOImage.Name = "txtISOImage";
			this.txtISOImage.ReadOnly = true;
			this.txtISOImage.Size = new System.Drawing.Size(327, 21);
			this.txtISOImage.TabIndex = 1;
			// 
			// lblSelectImage
			// 
			this.lblSelectImage.AutoSize = true;
			this.lblSelectImage.Location = new System.Drawing.Point(18, 32);
			this.lblSelectImage.Name = "lblSelectImage";
			this.lblSelectImage.Size = new System.Drawing.Size(94, 13);
			this.lblSelectImage.TabIndex = 0;
			this.lblSelectImage.Text = "Select ISO Image:";
			// 
			// dlgOpenISOImage
			// 
			this.dlgOpenISOImage.DefaultExt = "iso";
			this.dlgOpenISOImage.Filter = "ISO Images|*.iso";
			this.dlgOpenISOImage.FileOk += new System.ComponentModel.CancelEventHandler(this.dlgOpenISOImage_FileOk);
			// 
			// progressTimer
			// 
			this.progressTimer.Tick += new System.EventHandler(this.progressTimer_Tick);
			// 
			// dlgSaveFile
			// 
			this.dlgSaveFile.Filter = "Zip Archive|*.zip|7-Zip Archive|*.7z|Tar Ball|*.tar";
			this.dlgSaveFile.FileOk += new System.ComponentModel.CancelEventHandler(this.dlgSaveFile_FileOk);
			// 
			// grpConvert
			// 
			this.grpConvert.Controls.Add(this.linkLabel1);
			this.grpConvert.Controls.Add(this.rdoOutputTarBall);
			this.grpConvert.Controls.Add(this.lblProgressState);
			this.grpConvert.Controls.Add(this.btnStop);
			this.grpConvert.Controls.Add(this.rdoOutputZip);
			this.grpConvert.Controls.Add(this.rdoOutput7Zip);
			this.grpConvert.Controls.Add(this.lblOutputType);
			this.grpConvert.Controls.Add(this.lblProgressVal);
			this.grpConvert.Controls.Add(this.lblCompressProgress);
			this.grpConvert.Controls.Add(this.progress);
			this.grpConvert.Controls.Add(this.btnConvert);
			this.grpConvert.Controls.Add(this.btnOutputFile);
			this.grpConvert.Controls.Add(this.txtOutputFile);
			this.grpConvert.Controls.Add(this.lblOutputFile);
			this.grpConvert.Location = new System.Drawing.Point(12, 315);
			this.grpConvert.Name = "grpConvert";
			this.grpConvert.Size = new System.Drawing.Size(563, 197);
			this.grpConvert.TabIndex = 3;
			this.grpConvert.TabStop = false;
			this.grpConvert.Text = "Convert";
			// 
			// rdoOutputTarBall
			// 
			this.rdoOutputTarBall.AutoSize = true;
			this.rdoOutputTarBall.Location = new System.Drawing.Point(292, 73);
			this.rdoOutputTarBall.Name = "rdoOutputTarBall";
			this.rdoOutputTarBall.Size = new System.Drawing.Size(60, 17);
			this.rdoOutputTarBall.TabIndex = 33;
			this.rdoOutputTarBall.Text = "Tar Ball";
			this.rdoOutputTarBall.UseVisualStyleBackColor = true;
			this.rdoOutputTarBall.CheckedChanged += new System.EventHandler(this.rdoOutputTarBall_CheckedChanged);
			// 
			// lblProgressState
			// 
			this.lblProgressState.AutoSize = true;
			this.lblProgressState.Location = new System.Drawing.Point(78, 111);
			this.lblProgressState.Name = "lblProgressState";
			this.lblProgressState.Size = new System.Drawing.Size(0, 13);
			this.lblProgressState.TabIndex = 32;
			// 
			// btnStop
			// 
			this.btnStop.Enabled = false;
			this.btnStop.Location = new System.Drawing.Point(472, 70);
			this.btnStop.Name = "btnStop";
			this.btnStop.Size = new System.Drawing.Size(75, 23);
			this.btnStop.TabIndex = 31;
			this.btnStop.Text = "Stop";
			this.btnStop.UseVisualStyleBackColor = true;
			this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
			// 
			// rdoOutputZip
			// 
			this.rdoOutputZip.AutoSize = true;
			this.rdoOutputZip.Checked = true;
			this.rdoOutputZip.Location = new System.Drawing.Point(131, 73);
			this.rdoOutputZip.Name = "rdoOutputZip";
			this.rdoOutputZip.Size = new System.Drawing.Size(39, 17);
			this.rdoOutputZip.TabIndex = 30;
			this.rdoOutputZip.TabStop = true;
			this.rdoOutputZip.Text = "Zip";
			this.rdoOutputZip.UseVisualStyleBackColor = true;
			this.rdoOutputZip.CheckedChanged += new System.EventHandler(this.rdoOutputZip_CheckedChanged);
			// 
			// rdoOutput7Zip
			// 
			this.rdoOutput7Zip.AutoSize = true;
			this.rdoOutput7Zip.Location = new System.Drawing.Point(215, 73);
			this.rdoOutput7Zip.Name = "rdoOutput7Zip";
			this.rdoOutput7Zip.Size = new System.Drawing.Size(49, 17);
			this.rdoOutput7Zip.TabIndex = 29;
			this.rdoOutput7Zip.Text = "7-Zip";
			this.rdoOutput7Zip.UseVisualStyleBackColor = true;
			this.rdoOutput7Zip.CheckedChanged += new System.EventHandler(this.rdoOutput7Zip_CheckedChanged);
			// 
			// lblOutputType
			// 
			this.lblOutputType.AutoSize = true;
			this.lblOutputType.Location = new System.Drawing.Point(18, 75);
			this.lblOutputType.Name = "lblOutputType";
			this.lblOutputType.Size = new System.Drawing.Size(82, 13);
			this.lblOutputType.TabIndex = 27;
			this.lblOutputType.Text = "Output Format:";
			// 
			// lblProgressVal
			// 
			this.lblProgressVal.AutoSize = true;
			this.lblProgressVal.Location = new System.Drawing.Point(502, 111);
			this.lblProgressVal.Name = "lblProgressVal";
			this.lblProgressVal.Size = new System.Drawing.Size(0, 13);
			this.lblProgressVal.TabIndex = 26;
			// 
			// lblCompressProgress
			// 
			this.lblCompressProgress.AutoSize = true;
			this.lblCompressProgress.Location = new System.Drawing.Point(18, 111);
			this.lblCompressProgress.Name = "lblCompressProgress";
			this.lblCompressProgress.Size = new System.Drawing.Size(53, 13);
			this.lblCompressProgress.TabIndex = 25;
			this.lblCompressProgress.Text = "Progress:";
			// 
			// progress
			// 
			this.progress.Location = new System.Drawing.Point(21, 135);
			this.progress.Name = "progress";
			this.progress.Size = new System.Drawing.Size(526, 23);
			this.progress.TabIndex = 24;
			// 
			// btnConvert
			// 
			this.btnConvert.Location = new System.Drawing.Point(385, 70);
			this.btnConvert.Name = "btnConvert";
			this.btnConvert.Size = new System.Drawing.Size(81, 23);
			this.btnConvert.TabIndex = 23;
			this.btnConvert.Text = "Convert";
			this.btnConvert.UseVisualStyleBackColor = true;
			this.btnConvert.Click += new System.EventHandler(this.btnConvert_Click);
			// 
			// btnOutputFile
			// 
			this.btnOutputFile.Location = new System.Drawing.Point(451, 30);
			this.btnOutputFile.Name = "btnOutputFile";
			this.btnOutputFile.Size = new System.Drawing.Size(96, 23);
			this.btnOutputFile.TabIndex = 22;
			this.btnOutputFile.Text = "Select File...";
			this.btnOutputFile.UseVisualStyleBackColor = true;
			this.btnOutputFile.Click += new System.EventHandler(this.btnOutputFile_Click);
			// 
			// txtOutputFile
			// 
			this.txtOutputFile.BackColor = System.Drawing.SystemColors.Window;
			this.txtOutputFile.Location = new System.Drawing.Point(131, 32);
			this.txtOutputFile.Name = "txtOutputFile";
			this.txtOutputFile.ReadOnly = true;
			this.txtOutputFile.Size = new System.Drawing.Size(311, 21);
			this.txtOutputFile.TabIndex = 21;
			// 
			// lblOutputFile
			// 
			this.lblOutputFile.AutoSize = true;
			this.lblOutputFile.Location = new System.Drawing.Point(18, 35);
			this.lblOutputFile.Name = "lblOutputFile";
			this.lblOutputFile.Size = new System.Drawing.Size(107, 13);
			this.lblOutputFile.TabIndex = 20;
			this.lblOutputFile.Text = "Output File Location:";
			// 
			// tvISOContents
			// 
			this.tvISOContents.Location = new System.Drawing.Point(12, 116);
			this.tvISOContents.Name = "tvISOContents";
			this.tvISOContents.Size = new System.Drawing.Size(563, 193);
			this.tvISOContents.TabIndex = 4;
			this.tvISOContents.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.tvISOContents_BeforeExpand);
			// 
			// lblImageContents
			// 
			this.lblImageContents.AutoSize = true;
			this.lblImageContents.Location = new System.Drawing.Point(9, 100);
			this.lblImageContents.Name = "lblImageContents";
			this.lblImageContents.Size = new System.Drawing.Size(88, 13);
			this.lblImageContents.TabIndex = 5;
			this.lblImageContents.Text = "Image Contents:";
			// 
			// linkLabel1
			// 
			this.linkLabel1.AutoSize = true;
			this.linkLabel1.Location = new System.Drawing.Point(18, 170);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(166, 13);
			this.linkLabel1.TabIndex = 34;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "http://www.vendor-site.example/";
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// frmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(588, 523);
			this.Controls.Add(this.lblImageContents);
			this.Controls.Add(this.tvISOContents);
			this.Controls.Add(this.grpConvert);
			this.Controls.Add(this.grpImageOptions);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "frmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Free ISO Converter";
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.grpImageOptions.ResumeLayout(false);
			this.grpImageOptions.PerformLayout();
			this.grpConvert.ResumeLayout(false);
			this.grpConvert.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		#region Event Handlers

		private void btnSelectISOImage_Click(object sender, System.EventArgs e)
		{
			// The dialog's FileOk handler does the work once the user confirms a file.
			dlgOpenISOImage.ShowDialog();
		}

		private void dlgOpenISOImage_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			string isoFile=dlgOpenISOImage.FileName;
			txtISOImage.Text=isoFile;
			// The default output goes next to the image under the same name with a .zip extension,
			// which the checked 7-Zip or Tar Ball button then rewrites to match.
			string outputFile=isoFile.Substring(0,isoFile.LastIndexOf('.'))+".zip";
			txtOutputFile.Text=outputFile;
			// Calling the format handlers directly applies the checked format's extension to the
			// new default even though no button changed; each does nothing unless its own button
			// is checked.
			rdoOutput7Zip_CheckedChanged(this,EventArgs.Empty);
			rdoOutputTarBall_CheckedChanged(this,EventArgs.Empty);
			try
			{
				// The tree is read from the image as soon as it is chosen, so a file that cannot
				// be read as an ISO image is reported here rather than at Convert.
				populateTreeView();
			}
			catch (Exception ex)
			{
				// An image the reader cannot read gets the same error box as a failed conversion
				extractor_ExceptionOccured(this,new ExceptionEventArgs(ex));
			}
		}

		
		#region Private Methods
		/// <summary>
		/// Rebuilds the tree with one root node for the image and loads only the root directory's
		/// entries; the using declaration keeps the image open just for this call.
		/// </summary>
		private void populateTreeView()
		{
			tvISOContents.Nodes.Clear();
			using FileStream fileConnection=File.OpenRead(txtISOImage.Text);
			DiscUtils.Iso9660.CDReader cdReader=new DiscUtils.Iso9660.CDReader(fileConnection,true);
			DiscUtils.DiscDirectoryInfo rootDir=cdReader.Root;
			
			TreeNode root=new TreeNode(Path.GetFileName(txtISOImage.Text));
			// Each directory node keeps its path inside the image in Tag;
			// tvISOContents_BeforeExpand reads it back to list that directory.
			root.Tag=rootDir.FullName;
			
			string[] dirs=cdReader.GetDirectories(root.Tag.ToString());
			string subDir;

			for (int i=0;i<dirs.Length;i++)
			{
				subDir=dirs[i];
				TreeNode node = new TreeNode(Path.GetFileName(subDir),0,0);
				node.Tag=subDir;
				// One empty child gives the node an expand button without reading the subdirectory
				// now; tvISOContents_BeforeExpand replaces it with the real entries.
				node.Nodes.Add(new TreeNode(""));
				root.Nodes.Add(node);
			}

			string[] fileNames=cdReader.GetFiles(root.Tag.ToString());
			string fileName;
			string displayName;
			int iconIndex;
			
			for (int i=0;i<fileNames.Length;i++)
			{
				fileName=fileNames[i];
				// ISO 9660 file names carry a version suffix such as ';1'; it is cut before
				// display, so 'SETUP.EXE;1' shows as 'SETUP.EXE' and its icon is picked by that
				// name.
				if (fileName.EndsWith(";1"))
				{
					displayName=fileName.Substring(0,fileName.Length-2);
					displayName=Path.GetFileName(displayName);
					// AddFileIcon returns the image-list index for this file name, used for both
					// the normal and the selected image.
					iconIndex=iconListManager.AddFileIcon(displayName);
					root.Nodes.Add(new TreeNode(displayName,iconIndex,iconIndex));
					continue;
				}
				displayName=Path.GetFileName(fileName);
				iconIndex=iconListManager.AddFileIcon(displayName);
				root.Nodes.Add(new TreeNode(displayName,iconIndex,iconIndex));
			}
			tvISOContents.Nodes.Add(root);
		}
		#endregion

		/// <summary>
		/// Runs on every expand, not just the first: it reopens the image, clears the node's
		/// children (the placeholder or an earlier listing) and lists the directory named in its
		/// Tag, so subfolders opened before come back collapsed.
		/// </summary>
		private void tvISOContents_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			TreeNode folderNode=e.Node;
			folderNode.Nodes.Clear();
			
			using FileStream fileConnection=File.OpenRead(txtISOImage.Text);
			DiscUtils.Iso9660.CDReader cdReader=new DiscUtils.Iso9660.CDReader(fileConnection,true);
			
			string[] dirs=cdReader.GetDirectories(folderNode.Tag.ToString());
			string subDir;
			for (int i=0;i<dirs.Length;i++)
			{
				subDir=dirs[i];
				TreeNode node = new TreeNode(Path.GetFileName(subDir),0,0);
				node.Tag=subDir;
				node.Nodes.Add(new TreeNode(""));
				folderNode.Nodes.Add(node);
			}

			string[] fileNames=cdReader.GetFiles(folderNode.Tag.ToString());
			string fileName;
			string displayName;
			int iconIndex;

			for (int i=0;i<fileNames.Length;i++)
			{
				fileName=fileNames[i];
				// Same version-suffix handling as in populateTreeView, so names match at every
				// depth.
				if (fileName.EndsWith(";1"))
				{
					displayName=fileName.Substring(0,fileName.Length-2);
					displayName=Path.GetFileName(displayName);
					iconIndex=iconListManager.AddFileIcon(displayName);
					folderNode.Nodes.Add(new TreeNode(displayName,iconIndex,iconIndex));
					continue;
				}
				displayName=Path.GetFileName(fileName);
				iconIndex=iconListManager.AddFileIcon(displayName);
				folderNode.Nodes.Add(new TreeNode(displayName,iconIndex,iconIndex));
			}
		}
		#region ExtractingEventsHandlers
		/// <summary>
		/// Raised by the extractor once the image is written to currentOutputFolder; it reports
		/// extraction as complete, then starts the creator whose format button is checked, routing
		/// its Finished to compresserFinished and its errors to the shared error handler.
		/// </summary>
		private void extractor_Finished(object sender, EventArgs e)
		{
			fileCount=extractor.FilesRead;
			currentState=States.ExtractingComplete;
			// The extractor may raise this from another thread, so the UI update goes through
			// Invoke when the text box reports a call off its thread.
			if (txtISOImage.InvokeRequired)
			{
				ChangeStateCallBack cb=new ChangeStateCallBack(this.ChangeState);
				this.Invoke(cb,new Object[] {} );
			}
			else
				ChangeState();
			// Processes pending window messages so the 'Extracting Complete!' text can paint
			// before compression starts.
			Application.DoEvents();
			if (rdoOutputZip.Checked)
			{
				//Convert Temp Folder to .zip
				zipCreater=new ZIPCreater(txtOutputFile.Text,currentOutputFolder);
				zipCreater.Finished +=new FinishEventHandler(compresserFinished);
				zipCreater.ExceptionOccured+=new ExceptionOccuredHandler(extractor_ExceptionOccured);
				// While the state is still ExtractingComplete the timer already falls through to
				// this format's branch, since its first branch matches only Extracting and
				// zipCreater is now set.
				zipCreater.Compress();
				currentState=States.Converting;
				if (txtISOImage.InvokeRequired)
				{
					ChangeStateCallBack cb=new ChangeStateCallBack(this.ChangeState);
					this.Invoke(cb,new Object[] {} );
				}
				else
					ChangeState();
			}
			else if (rdoOutputTarBall.Checked)
			{
				// Besides the two paths the tar creator takes a compression mode; this form always
				// passes TarCreater.Compression.Compress.
				tarCreater=new TarCreater(txtOutputFile.Text,currentOutputFolder,TarCreater.Compression.Compress);
				tarCreater.Finished+=new FinishEventHandler(compresserFinished);
				tarCreater.ExceptionOccured+=new ExceptionOccuredHandler(extractor_ExceptionOccured);
				tarCreater.Compress();
				currentState=States.Converting;
				if (txtISOImage.InvokeRequired)
				{
					ChangeStateCallBack cb=new ChangeStateCallBack(this.ChangeState);
					this.Invoke(cb,new Object[] {} );
				}
				else
					ChangeState();
			}
			else if (rdoOutput7Zip.Checked)
			{
				sevenZipCreater=new SevenZipCreater(txtOutputFile.Text,currentOutputFolder);
				sevenZipCreater.Finished+=new FinishEventHandler(compresserFinished);
				sevenZipCreater.ExceptionOccured+=new ExceptionOccuredHandler(extractor_ExceptionOccured);
				sevenZipCreater.Compress();
				currentState=States.Converting;
				if (txtISOImage.InvokeRequired)
				{
					ChangeStateCallBack cb=new ChangeStateCallBack(this.ChangeState);
					this.Invoke(cb,new Object[] {} );
				}
				else
					ChangeState();
			}
		}
		/// <summary>
		/// Raised by the creator that ran once the archive is written; it shows the clean-up state,
		/// deletes the temporary folder, then moves to ConvertingComplete, whose branch re-enables
		/// the inputs and clears every per-run field.
		/// </summary>
		private void compresserFinished(object sender, EventArgs e)
		{
			currentState=States.CleaningUp;
			if (txtISOImage.InvokeRequired)
			{
				ChangeStateCallBack cb=new ChangeStateCallBack(this.ChangeState);
				this.Invoke(cb,new Object[] {} );
			}
			else
				ChangeState();
			Application.DoEvents();
			// Passing true removes every extracted file and subfolder together with the folder
			// itself.
			Directory.Delete(currentOutputFolder,true);
			currentState=States.ConvertingComplete;
			if (txtISOImage.InvokeRequired)
			{
				ChangeStateCallBack cb=new ChangeStateCallBack(this.ChangeState);
				this.Invoke(cb,new Object[] {} );
			}
			else
				ChangeState();
		}
	#endregion
		private delegate void ChangeStateCallBack();
		/// <summary>
		/// Applies currentState to the controls; callers set the field first, then call this
		/// directly or, when off the UI thread, through Invoke with ChangeStateCallBack.
		/// </summary>
		private void ChangeState()
		{
			if (currentState==States.Starting)
			{
				// Starting resets the form for a new run: progress cleared, inputs enabled, Stop
				// disabled, and all per-run objects and counters dropped.
				lblProgressState.Text="";
				progress.Enabled=false;
				progressTimer.Enabled=false;
				progress.Value=0;
				lblProgressVal.Text="";
				txtISOImage.Enabled=true;
				btnSelectISOImage.Enabled=true;
				txtOutputFile.Enabled=true;
				btnOutputFile.Enabled=true;
				btnConvert.Enabled=true;
				rdoOutputZip.Enabled=true;
				rdoOutputTarBall.Enabled=true;
				rdoOutput7Zip.Enabled=true;
				btnStop.Enabled=false;
				extractor=null;
				rarCreater=null;
				zipCreater=null;
				tarCreater=null;
				sevenZipCreater=null;
				currentOutputFolder=null;
				fileCount=0;
				fileSize=0;
			}
			else if (currentState==States.Extracting)
			{
				// While extracting, the inputs are locked so the image, output path and format
				// stay fixed for the running job; Stop becomes usable and the timer starts
				// polling.
				progressTimer.Enabled=true;
				progress.Enabled=true;
				txtISOImage.Enabled=false;
				btnSelectISOImage.Enabled=false;
				txtOutputFile.Enabled=false;
				btnOutputFile.Enabled=false;
				btnConvert.Enabled=false;
				rdoOutputZip.Enabled=false;
				rdoOutputTarBall.Enabled=false;
				rdoOutput7Zip.Enabled=false;
				btnStop.Enabled=true;
				lblProgressState.Text="Extracting Image...";
			}
			else if (currentState==States.ExtractStopping || currentState==States.ConvertStopping)
			{
				// Both stop states re-enable the inputs and keep the chosen paths; unlike Starting
				// they do not null the extractor or creators.
				progress.Enabled=false;
				progressTimer.Enabled=false;
				progress.Value=0;
				lblProgressVal.Text="";
				lblProgressState.Text="Operation Stopped!";
				txtISOImage.Enabled=true;
				btnSelectISOImage.Enabled=true;
				txtOutputFile.Enabled=true;
				btnOutputFile.Enabled=true;
				btnConvert.Enabled=true;
				rdoOutputZip.Enabled=true;
				rdoOutputTarBall.Enabled=true;
				rdoOutput7Zip.Enabled=true;
				btnStop.Enabled=false;
			}
			else if(currentState==States.ExtractingComplete)
			{
				lblProgressVal.Text="Done!";
				lblProgressState.Text="Extracting Complete!";
			}
			else if (currentState==States.Converting)
			{
				lblProgressVal.Text="";
				lblProgressState.Text="Converting...";
			}
			else if (currentState==States.ConvertingComplete)
			{
				lblProgressState.Text="Completed Successfully!";
				progress.Enabled=false;
				progressTimer.Enabled=false;
				progress.Value=0;
				lblProgressVal.Text="";
				txtISOImage.Enabled=true;
				btnSelectISOImage.Enabled=true;
				txtOutputFile.Enabled=true;
				btnOutputFile.Enabled=true;
				btnConvert.Enabled=true;
				rdoOutputZip.Enabled=true;
				rdoOutputTarBall.Enabled=true;
				rdoOutput7Zip.Enabled=true;
				btnStop.Enabled=false;
				extractor=null;
				rarCreater=null;
				zipCreater=null;
				tarCreater=null;
				sevenZipCreater=null;
				currentOutputFolder=null;
				fileCount=0;
				fileSize=0;
			}
		}
	#region Progress
		/// <summary>
		/// Turns the running stage's counter into a percentage of the image size, rounded to two
		/// places in the label and to a whole number on the bar; 367,001,600 bytes read of a
		/// 734,003,200-byte image shows 50%.
		/// </summary>
		private void progressTimer_Tick(object sender, System.EventArgs e)
		{
			if (currentState==States.Extracting)
			{
				if (extractor!=null)
				{
					double percent=0;
					percent=Convert.ToDouble(extractor.BytesRead)*100d/Convert.ToDouble(fileSize);
					lblProgressVal.Text=Math.Round(percent,2).ToString() + "%";
					progress.Value=Convert.ToInt32(Math.Round(percent,0));
				}
			}
			else if (rdoOutputZip.Checked && zipCreater!=null)
			{
				// Zip and tar progress count bytes added against the original image size, not
				// against the total of the extracted files.
				double percent=0;
				percent=Convert.ToDouble(zipCreater.BytesAdded)*100d/Convert.ToDouble(fileSize);
				lblProgressVal.Text=Math.Round(percent,2).ToString() + "%";
				progress.Value=Convert.ToInt32(Math.Round(percent,0));
			}
			else if (rdoOutputTarBall.Checked &&tarCreater!=null)
			{
				double percent=0;
				percent=Convert.ToDouble(tarCreater.BytesAdded)*100.0/Convert.ToDouble(fileSize);
				lblProgressVal.Text=Math.Round(percent,2).ToString()+"%";
				progress.Value=Convert.ToInt32(Math.Round(percent,0));
			}
			else if (rdoOutput7Zip.Checked && sevenZipCreater!=null)
			{
				// The 7-Zip creator reports its own percentage, so fileSize plays no part for this
				// format.
				double percent=sevenZipCreater.PercentDone;
				lblProgressVal.Text=Math.Round(percent,2).ToString()+"%";
				progress.Value=Convert.ToInt32(Math.Round(percent,0));
			}
		}
	#endregion
		private void btnOutputFile_Click(object sender, System.EventArgs e)
		{
			dlgSaveFile.ShowDialog();
		}

		/// <summary>
		/// The chosen name's extension picks the format: .tar and .7z check their buttons and
		/// anything else checks Zip; checking a button raises its CheckedChanged handler, which
		/// rewrites the extension.
		/// </summary>
		private void dlgSaveFile_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			txtOutputFile.Text=dlgSaveFile.FileName;
			if (dlgSaveFile.FileName.EndsWith(@".tar"))
				rdoOutputTarBall.Checked=true;
			else if (dlgSaveFile.FileName.EndsWith(@".7z"))
				rdoOutput7Zip.Checked=true;
			else
				rdoOutputZip.Checked=true;
		}
		
		private void btnConvert_Click(object sender, System.EventArgs e)
		{
			if (txtISOImage.Text=="" || txtOutputFile.Text=="")
					MessageBox.Show("Please select both source image and output file before proceeding.","File Not Selected",MessageBoxButtons.OK,MessageBoxIcon.Information);
		else
		{
			// An existing output file is not overwritten: a counter goes before the extension
			// until a free name is found, so if 'disc.zip' and 'disc-1.zip' both exist the output
			// becomes 'disc-2.zip'.
			if (File.Exists(txtOutputFile.Text))
			{
				int count=1;
				string fileNameBeforeCount=txtOutputFile.Text;
				int lastIndexOfExtensionStart=fileNameBeforeCount.LastIndexOf('.');
				int lengthOfString=fileNameBeforeCount.Length;
				string newFileName=fileNameBeforeCount;
				while (true)
				{
					newFileName=fileNameBeforeCount.Substring(0,lastIndexOfExtensionStart)+ "-" + count + "." + fileNameBeforeCount.Substring(lastIndexOfExtensionStart+1,lengthOfString-lastIndexOfExtensionStart-1);
					if (!File.Exists(newFileName))
					{
						txtOutputFile.Text=newFileName;
						break;
					}
					count++;
				}
			}
			FileInfo fInfo=new FileInfo(txtISOImage.Text);
			// The image size is taken here because the byte-based progress percentages divide by
			// it.
			fileSize=fInfo.Length;
			currentState=States.Extracting;
			// ChangeState locks the inputs before the temporary folder is made and extraction
			// begins.
			ChangeState();
			// Each run gets its own folder under local application data, named by the current tick
			// count; the same path is handed to the creator later and deleted when the run ends or
			// is stopped.
			currentOutputFolder=Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),Application.ProductName,"temp",DateTime.Now.Ticks.ToString());
			Directory.CreateDirectory(currentOutputFolder);
			extractor=new ISOExtracter(txtISOImage.Text,currentOutputFolder);
			extractor.Finished += new FinishEventHandler(extractor_Finished);
			extractor.ExceptionOccured += new ExceptionOccuredHandler(extractor_ExceptionOccured);
			extractor.Extract();
			}
		}

		/// <summary>
		/// Shared error handler for the extractor, all three creators and the tree loading; it
		/// shows the exception's message and returns the form to Starting, which drops every
		/// per-run object.
		/// </summary>
		private void extractor_ExceptionOccured(object sender, ExceptionEventArgs e)
		{
			MessageBox.Show("Error occured during operation. Make sure source and target files are accessible and not open in another application.\n\n(Error: "+e.ExceptionData.Message+")","Error!",MessageBoxButtons.OK,MessageBoxIcon.Error);
			currentState=States.Starting;
			if (txtISOImage.InvokeRequired)
			{
				ChangeStateCallBack cb=new ChangeStateCallBack(this.ChangeState);
				this.Invoke(cb,new Object[] {} );
			}
			else
				ChangeState();

		}

		/// <summary>
		/// Stop acts only while extracting or converting; in any other state it does nothing.
		/// </summary>
		private void btnStop_Click(object sender, System.EventArgs e)
		{
			if (currentState==States.Extracting)
			{
				extractor.StopExtract();
				currentState=States.ExtractStopping;
				// The files extracted so far are removed right after the extractor is told to
				// stop.
				Directory.Delete(currentOutputFolder,true);
				ChangeState();
			}
			else if (currentState==States.Converting)
			{
				if (rdoOutputZip.Checked)
				{
					zipCreater.StopCompress();
				}
				else if (rdoOutputTarBall.Checked)
				{
					tarCreater.StopCompress();
				}
				else if (rdoOutput7Zip.Checked)
				{
					sevenZipCreater.StopCompress();
				}
				currentState=States.ConvertStopping;
				Directory.Delete(currentOutputFolder,true);
				
				// The partial archive is deleted too, so a stopped conversion leaves no output
				// file.
				File.Delete(txtOutputFile.Text);
				ChangeState();
			}
		}

		/// <summary>
		/// Each format handler replaces everything after the last dot of the output path with its
		/// own extension, so 'D:\isos\disc.zip' becomes 'D:\isos\disc.7z'; an empty path is left
		/// alone.
		/// </summary>
		private void rdoOutputZip_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rdoOutputZip.Checked && txtOutputFile.Text.Length>0)
			{
		txtOutputFile.Text=txtOutputFile.Text.Substring(0,txtOutputFile.Text.LastIndexOf('.'))+".zip";
			}
		}

		private void rdoOutput7Zip_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rdoOutput7Zip.Checked && txtOutputFile.Text.Length>0)
			{
				txtOutputFile.Text=txtOutputFile.Text.Substring(0,txtOutputFile.Text.LastIndexOf('.'))+".7z";
			}
		}

		private void rdoOutputTarBall_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rdoOutputTarBall.Checked && txtOutputFile.Text.Length>0)
			{
		txtOutputFile.Text=txtOutputFile.Text.Substring(0,txtOutputFile.Text.LastIndexOf('.'))+".tar";
			}
		}
		#endregion

		private void frmMain_Load(object sender, System.EventArgs e)
		{
		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://www.vendor-site.example/");
		}

		
	}
}
