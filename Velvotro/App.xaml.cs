/*
 * Starts the app by creating a per-user documents folder, opening the icon database inside it,
 * creating the main window and checking for a newer published version on a background thread.
 * Other windows read mw through Application.Current.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using CommonElements;

namespace Velvotro {
    public partial class App : Application {
        public MainWindow mw;
        public Database Database;
        public string DocPath;

        public long AndroidIcons { get { return Database.CountIcons(OSTypes.Android4); } }
        public long Win8Icons { get { return Database.CountIcons(OSTypes.Windows81); } }
        public long iOS7Icons { get { return Database.CountIcons(OSTypes.IOS7); } }

        private void Application_Startup(object sender, StartupEventArgs e) {
            DocPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Velvotro");
            // This does nothing when the folder already exists, and it must run before the
            // database file is opened inside the folder.
            Directory.CreateDirectory(DocPath);
            Database = new Database(Path.Combine(DocPath, "Velvotro.db"));
            // The window starts hidden; its constructor sets mw and shows it on the first run.
            MainWindow = new MainWindow();
            // The thread is a background thread, so a slow download does not keep the process
            // alive after the UI exits.
            new Thread(CheckNewVersion) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Offers the published version when it is newer than this one and was not skipped.
        /// </summary>
        private void CheckNewVersion() {
            try {
                string version = Utilities.MakeGet("http://downloads.example/download/win/version.txt", null, null).Trim();
                if (new Version(version) > Assembly.GetExecutingAssembly().GetName().Version && version != Velvotro.Properties.Settings.Default.SkipVersion) {
                    // The window has to be built on the UI thread, so the work is handed to the
                    // dispatcher.
                    Dispatcher.BeginInvoke((Action)(() => {
                        fNewVersion f = new fNewVersion();
                        f.mNewVersion.Text = version;
                        f.Show();
                    }));
                }
            } catch (Exception ex) {
                Console.WriteLine("Version check: " + ex.Message);
            }
        }
    }
}
