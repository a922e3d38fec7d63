/*
 * Shows a small form offering a newer version. Pressing Update asks running instances of the named
 * process to close, then a BackgroundWorker downloads the installer to the given path. The worker
 * reports progress to the bar through ReportProgress and updates the label through Invoke. When
 * the download finishes, the file's MD5 is compared with the expected value. A match or an Ignore
 * choice runs the file with msiexec, Retry downloads again, and an error or Abort closes the form.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;

namespace updater {
	public class update : Form {
		private string NewVer;
		private string ProcessName;
		private string md5;
		private string downloadpath;
		private string productName;
		private string sUrlToReadFileFrom;
		/// <summary>
		/// Signature used with Invoke so updateStatus runs on the UI thread with downloaded and
		/// total byte counts.
		/// </summary>
		private delegate void upstat(double i, double j);

		private System.ComponentModel.IContainer components;
		private ProgressBar progressBar;
		private Button updatebtn;
		private Button cancelbtn;
		private Label StatusLabel;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;

		public update(string rver, string name, string md5sum, string dpath, string url, string pName) {
			InitializeComponent();
			NewVer = rver;
			ProcessName = name;
			md5 = md5sum;
			downloadpath = dpath;
			sUrlToReadFileFrom = url;
			productName = pName;
			this.Text = productName + " Updater";

			StatusLabel.Text = "Version " + rver + " is available!";
		}
		private void updateClicked(object sender, EventArgs e) {
			updatebtn.Enabled = false;
			cancelbtn.Enabled = false;
			Process[] processes = Process.GetProcessesByName(ProcessName);
			foreach (Process p in processes) {
				// CloseMainWindow only requests a close; Close then releases this handle without
				// waiting for the process to exit.
				p.CloseMainWindow();
				p.Close();
			}
			backgroundWorker1.RunWorkerAsync();
		}
		private void cancelClicked(object sender, EventArgs e) {
			Close();
		}
		private void updateStatus(double dlbytes, double totbytes) {
			StatusLabel.Text = "Downloading Version " + NewVer + ": " + dlbytes + " of " + totbytes + " bytes";
		}

		private void bg_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
			upstat setStatus = new upstat(updateStatus);
			Uri url = new Uri(sUrlToReadFileFrom);
			HttpWebRequest httpreq = (HttpWebRequest)HttpWebRequest.Create(url);
			HttpWebResponse httpres = (HttpWebResponse)httpreq.GetResponse();
			httpres.Close();
			// ContentLength is -1 when the server sends no length, so the branch below downloads
			// in one call and shows only half, then full, progress.
			long fileSize = httpres.ContentLength;
			if (fileSize == -1) {
				backgroundWorker1.ReportProgress(progressBar.Maximum / 2);
				using (WebClient client = new WebClient()) {
					client.DownloadFile(sUrlToReadFileFrom, downloadpath);
				}
				backgroundWorker1.ReportProgress(progressBar.Maximum);
				return;
			} else {
				long Bytes = 0;
				using (WebClient client = new WebClient()) {
					using (Stream streamRemote = client.OpenRead(new Uri(sUrlToReadFileFrom))) {
						using (Stream streamLocal = new FileStream(downloadpath, FileMode.Create, FileAccess.Write, FileShare.None)) {
							int bytesRead = 0;
							// The buffer is as large as the whole file, so its length serves as
							// the total: 500 of 2000 bytes gives 0.25, which is reported as 25.
							byte[] buffer = new byte[fileSize];
							while ((bytesRead = streamRemote.Read(buffer, 0, buffer.Length)) > 0) {
								streamLocal.Write(buffer, 0, bytesRead);
								Bytes += bytesRead;
								double d1 = Bytes;
								double d2 = buffer.Length;
								double fperc = (d1 / d2);
								int perc = (int)(fperc * 100);
								backgroundWorker1.ReportProgress(perc);
								StatusLabel.Invoke(setStatus, new object[] { d1, d2 });
							}
							streamLocal.Close();
						}
						streamRemote.Close();
					}
				}
			}
		}
		private void bg_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
			progressBar.Value = e.ProgressPercentage;
		}
		private void bg_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				MessageBox.Show("Version " + NewVer + " could not be downloaded: " + e.Error.Message, productName + " Download Failed",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				Close();
				return;
			}
			checkUpdate();
		}

		private void checkUpdate() {
			string dlmd5 = GetMD5HashFromFile(downloadpath);
			// Compares lowercase hex against the expected value exactly as read, so the same
			// digest in a different case does not match.
			if (dlmd5 == md5) {
				installUpdate();
			} else {
				DialogResult result = MessageBox.Show("The downloaded update does not match the md5sum on the server and may be corrupt.\n\nServer md5sum = " +
					md5 + "\nDownloaded md5sum = " + dlmd5 + "\n\nIt is recommended that you Retry. What would you like to do?", productName + " Corrupt Download",
					MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
				if (result == DialogResult.Retry) {
					// The worker is no longer busy once RunWorkerCompleted runs, so it can be
					// restarted, and the new download overwrites the file at downloadpath.
					backgroundWorker1.RunWorkerAsync();
				} else if (result == DialogResult.Ignore) {
					installUpdate();
				} else {
					Close();
				}
			}
		}
		private void installUpdate() {
			Process update = new Process();
			update.StartInfo.FileName = "msiexec.exe";
			// Quotes the path so msiexec /i receives it as one argument even when it contains
			// spaces.
			update.StartInfo.Arguments = "/i \"" + downloadpath + "\"";
			update.Start();
			Close();
		}

		private string GetMD5HashFromFile(string fileName) {
			FileStream file = new FileStream(fileName, FileMode.Open);
			MD5 md5 = new MD5CryptoServiceProvider();

			byte[] retVal = md5.ComputeHash(file);
			file.Close();

			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < retVal.Length; i++) {
				// x2 writes each byte as two lowercase hex digits, giving 32 characters for the
				// 16-byte MD5 digest.
				sb.Append(retVal[i].ToString("x2"));
			}
			return sb.ToString();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(update));
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.updatebtn = new System.Windows.Forms.Button();
			this.cancelbtn = new System.Windows.Forms.Button();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 23);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(300, 23);
			this.progressBar.TabIndex = 0;
			// 
			// updatebtn
			// 
			this.updatebtn.Location = new System.Drawing.Point(85, 82);
			this.updatebtn.Name = "updatebtn";
			this.updatebtn.Size = new System.Drawing.Size(75, 23);
			this.updatebtn.TabIndex = 1;
			this.updatebtn.Text = "Update";
			this.updatebtn.UseVisualStyleBackColor = true;
			this.updatebtn.Click += new System.EventHandler(this.updateClicked);
			// 
			// cancelbtn
			// 
			this.cancelbtn.Location = new System.Drawing.Point(166, 82);
			this.cancelbtn.Name = "cancelbtn";
			this.cancelbtn.Size = new System.Drawing.Size(75, 23);
			this.cancelbtn.TabIndex = 2;
			this.cancelbtn.Text = "Later";
			this.cancelbtn.UseVisualStyleBackColor = true;
			this.cancelbtn.Click += new System.EventHandler(this.cancelClicked);
			// 
			// StatusLabel
			// 
			this.StatusLabel.AutoSize = true;
			this.StatusLabel.Location = new System.Drawing.Point(12, 51);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(136, 13);
			this.StatusLabel.TabIndex = 4;
			this.StatusLabel.Text = "Version 0.0.0.0 is available!";
			// 
			// backgroundWorker1
			// 
			this.backgroundWorker1.WorkerReportsProgress = true;
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bg_DoWork);
			this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bg_RunWorkerCompleted);
			this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bg_ProgressChanged);
			// 
			// update
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(324, 118);
			this.Controls.Add(this.StatusLabel);
			this.Controls.Add(this.cancelbtn);
			this.Controls.Add(this.updatebtn);
			this.Controls.Add(this.progressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "update";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Updater";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
