using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace updater {
	// Runs the program's own Main against an update site served here on 127.0.0.1; stubs/ must be on PATH.
	[TestFixture]
	public class UpdaterTests {
		HttpListener site;
		string prefix, page, download, log;
		byte[] installer;
		bool chunked;
		/// <summary>
		/// Each SetUp takes the next port, so every test gets a fresh prefix (a start of 31000
		/// gives 31000, 31001, …).
		/// </summary>
		static int port = new Random().Next(20000, 60000);

		[SetUp]
		public void Serve() {
			prefix = "http://127.0.0.1:" + port++ + "/";
			site = new HttpListener();
			site.Prefixes.Add(prefix);
			site.Start();
			installer = Encoding.ASCII.GetBytes("good installer");
			StringBuilder md5 = new StringBuilder();
			foreach (byte b in MD5.Create().ComputeHash(installer)) {
				md5.Append(b.ToString("x2"));
			}
			// The md5 element holds the lowercase hex digest of the installer bytes.
			page = "<versioninfo><version>2.0.0.0</version><md5>" + md5 + "</md5></versioninfo>";
			chunked = false;
			// GetTempFileName creates the file. Deleting it leaves a free path whose absence shows
			// that nothing was downloaded.
			download = Path.GetTempFileName();
			File.Delete(download);
			log = Path.GetTempFileName();
			// The assertions expect the msiexec found on PATH to append "msiexec /i path (N
			// bytes)" to this file.
			Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
			// `page`, `installer` and `chunked` are read on each request, so tests can change what
			// later requests receive. GetContext throws once Stop closes the listener, which ends
			// the loop through the catch.
			new Thread(() => {
				try {
					while (true) {
						HttpListenerContext c = site.GetContext();
						byte[] body = Encoding.ASCII.GetBytes(page);
						if (c.Request.Url.AbsolutePath == "/setup.msi") {
							body = installer;
							c.Response.SendChunked = chunked;
						}
						// A chunked reply carries no length, and the chunked test case expects no
						// status text to be shown.
						if (!c.Response.SendChunked) {
							c.Response.ContentLength64 = body.Length;
						}
						c.Response.OutputStream.Write(body, 0, body.Length);
						c.Response.Close();
					}
				} catch (Exception) {
				}
			}).Start();
		}

		[TearDown]
		public void Stop() {
			site.Close();
		}

		Thread Start(string arg) {
			// lets go of the single-instance mutex of an earlier Main
			Mutex earlier;
			// Tries up to 50 times, 100 ms apart, while the mutex still exists.
			for (int i = 0; i < 50 && Mutex.TryOpenExisting(@"Local\DallaTro{DE5DC827-FAF8-4935-9F98-8C1C5AB23350}", out earlier); i++, Thread.Sleep(100)) {
				earlier.Close();
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
			Thread t = new Thread(() => {
				// Mono's Windows Forms posts a background worker's completion to one static control's thread: make it this one.
				Control c = new Control();
				c.CreateControl();
				typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, c);
				typeof(update).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { arg } });
			}, 64 << 20); // a stack too large to be kept for reuse: no later thread finds a stale reference to Main's mutex on it
			t.IsBackground = true;
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			return t;
		}

		Thread StartUpdater() {
			// The fields are process name, current version, download path, version page URL,
			// installer URL and display name.
			return Start("updtestproc::1.0.0.0::" + download + "::" + prefix + "version.xml::" + prefix + "setup.msi::Example");
		}

		static Form WaitForm(string title) {
			// Polls every 50 ms for about 10 seconds.
			for (int i = 0; i < 200; i++, Thread.Sleep(50)) {
				foreach (Form f in Application.OpenForms) {
					if (f.Text == title) {
						return f;
					}
				}
			}
			throw new TimeoutException("no window " + title);
		}

		static void Click(Form f, string text) {
			// Runs on the form's thread and clicks every control with that text. Each match is
			// assumed to be a Button.
			f.Invoke((MethodInvoker)delegate {
				foreach (Control c in f.Controls) {
					if (c.Text == text) {
						((Button)c).PerformClick();
					}
				}
			});
		}

		// msiexec.exe runs on after the window closes: waits a while for what it reports
		string Installed() {
			// Waits up to 5 seconds for output. If msiexec never ran, the empty string comes back.
			for (int i = 0; i < 50 && new FileInfo(log).Length == 0; i++) {
				Thread.Sleep(100);
			}
			return File.ReadAllText(log);
		}

		[Test]
		public void NewerVersionOpensTheWindow() {
			Thread t = StartUpdater();
			Form f = WaitForm("Example Updater");
			Assert.AreEqual("Version 2.0.0.0 is available!", f.Invoke((Func<string>)(() => f.Controls[0].Text)));
			f.Invoke((MethodInvoker)f.Close);
			Assert.IsTrue(t.Join(5000));
		}

		/// <summary>
		/// Nothing should be offered when the version is already current, when the version page is
		/// unreachable on port 1, or when the name field is missing.
		/// </summary>
		[TestCase("2.0.0.0::{0}::{1}version.xml::{1}setup.msi::Example")]
		[TestCase("1.0.0.0::{0}::http://127.0.0.1:1/version.xml::{1}setup.msi::Example")]
		[TestCase("1.0.0.0::{0}::{1}version.xml::{1}setup.msi")]
		public void NoWindowWhenNothingToOffer(string fields) {
			Thread t = Start("updtestproc::" + String.Format(fields, download, prefix));
			Assert.IsTrue(t.Join(5000));
		}

		[Test]
		public void BadVersionPageShowsTheError() {
			page = "<versioninfo><version>two</version><md5>0</md5></versioninfo>";
			Thread t = StartUpdater();
			Click(WaitForm("Exception"), "OK");
			Assert.IsTrue(t.Join(5000));
		}

		[Test]
		public void LaterClosesWithoutDownloading() {
			Thread t = StartUpdater();
			Click(WaitForm("Example Updater"), "Later");
			Assert.IsTrue(t.Join(5000));
			Assert.IsFalse(File.Exists(download));
		}

		[TestCase(false, "Downloading Version 2.0.0.0: 14 of 14 bytes")]
		[TestCase(true, null)]
		public void UpdateClosesDownloadsChecksAndInstalls(bool chunked, string status) {
			this.chunked = chunked;
			// A copy of /bin/sleep runs under the process name the updater is given. The test
			// expects it to end.
			string copy = Path.Combine(Path.GetTempPath(), "updtestproc");
			if (!File.Exists(copy)) {
				File.Copy("/bin/sleep", copy);
			}
			Process running = Process.Start(copy, "60");
			Thread t = StartUpdater();
			Form f = WaitForm("Example Updater");
			string shown = null;
			// Keeps the last text of the first control, so it stays null if that text never
			// changes.
			f.Invoke((MethodInvoker)(() => f.Controls[0].TextChanged += (s, e) => shown = f.Controls[0].Text));
			Click(f, "Update");
			Assert.IsTrue(t.Join(10000));
			Assert.IsTrue(running.WaitForExit(5000));
			Assert.AreEqual(installer, File.ReadAllBytes(download));
			// 14 is the length of "good installer".
			Assert.AreEqual("msiexec /i " + download + " (14 bytes)\n", Installed());
			Assert.AreEqual(status, shown);
		}

		[Test]
		public void FailedDownloadIsShownAndNothingInstalled() {
			Thread t = Start("updtestproc::1.0.0.0::" + download + "::" + prefix + "version.xml::http://127.0.0.1:1/setup.msi::Example");
			Click(WaitForm("Example Updater"), "Update");
			Click(WaitForm("Example Download Failed"), "OK");
			Assert.IsTrue(t.Join(5000));
			Assert.AreEqual("", Installed());
		}

		[TestCase("Retry", "msiexec /i {0} (14 bytes)\n")]
		[TestCase("Ignore", "msiexec /i {0} (13 bytes)\n")]
		[TestCase("Abort", "")]
		public void CorruptDownloadAsks(string answer, string installs) {
			byte[] good = installer;
			// The first download gets the 13 bytes of "bad installer", so the checksum fails. Good
			// bytes are restored before answering. Retry then installs 14 bytes, Ignore keeps the
			// 13-byte file, and Abort installs nothing.
			installer = Encoding.ASCII.GetBytes("bad installer");
			Thread t = StartUpdater();
			Click(WaitForm("Example Updater"), "Update");
			Form f = WaitForm("Example Corrupt Download");
			installer = good;
			Click(f, answer);
			Assert.IsTrue(t.Join(10000));
			Assert.AreEqual(String.Format(installs, download), Installed());
		}
	}
}
