/*
 * Takes one command-line argument of six "::"-separated fields and reads the latest version and an
 * MD5 checksum from an XML version page. It opens the update form only when that version is newer
 * than the current one. A named Local mutex makes a second instance in the same session skip the
 * check. Web errors end silently, and other errors are shown in a message box naming the product.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Xml;

namespace updater {
	static class Program {
		[STAThread]
		static void Main(string[] args) {
			bool createdNew;
			string mutexName = "DallaTro{DE5DC827-FAF8-4935-9F98-8C1C5AB23350}";
			// createdNew is false when another process in this session already holds the name, and
			// then the check below does nothing.
			Mutex m = new Mutex(false, @"Local\" + mutexName, out createdNew);
			string productName = String.Empty;
			try {
				string argstr = args[0];
				string[] newargs = argstr.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
				if (createdNew == true && newargs.Length == 6) {
					string processName = newargs[0];
					string version = newargs[1];
					string downloadpath = newargs[2];
					string versionPage = newargs[3];
					string downloadUrl = newargs[4];
					productName = newargs[5];

					XmlReader reader = XmlReader.Create(versionPage);
					reader.MoveToContent();
					// Expects versioninfo holding version and then md5 in that order; any other
					// layout throws, and the general handler reports it.
					reader.ReadStartElement("versioninfo");
					reader.ReadStartElement("version");
					string lsversion = reader.ReadString();
					reader.ReadEndElement();
					reader.ReadStartElement("md5");
					string md5sum = reader.ReadString();
					reader.Close();

					Version newversion = new Version(lsversion);
					Version oldversion = new Version(version);
					if (oldversion < newversion) {
						Application.EnableVisualStyles();
						Application.SetCompatibleTextRenderingDefault(false);
						Application.Run(new update(lsversion, processName, md5sum, downloadpath, downloadUrl, productName));
					}
				}
			} catch (WebException) {
				return; // we ignore exceptions with get/downloading the version info file because its just not available
			} catch (Exception e) {
				MessageBox.Show("Exception occured updating " + productName + ": " + e.Message + "\nPlease copy this error and send it to support@updates.example",
					"Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Keeps the mutex reachable until Main returns, so it is not collected while the form
			// runs.
			GC.KeepAlive(m);
		}
	}
}
