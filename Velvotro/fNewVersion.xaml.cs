/*
 * Shows the new-version window: the running version, a release page in the embedded browser, and
 * buttons to close, open the download site, or skip the offered version.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace Velvotro {
    public partial class fNewVersion : Window {

        public fNewVersion() {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            mCurrentVersion.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            // A fresh GUID in the query string makes every request URL distinct.
            Uri url = new Uri("http://downloads.example/download/win/release.html?t=" + Guid.NewGuid().ToString());
            this.mWebBrowser.Navigate(url);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e) {
            System.Diagnostics.Process.Start("http://www.app-site.example/app/");
            this.Close();
        }

        private void mWebBrowser_LoadCompleted(object sender, NavigationEventArgs e) {

        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            // Save persists the skipped version text in the user settings across runs.
            Properties.Settings.Default.SkipVersion = mNewVersion.Text;
            Properties.Settings.Default.Save();
            this.Close();
        }
    } //cClass
} //namespace
