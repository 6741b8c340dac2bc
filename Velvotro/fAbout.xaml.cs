/*
 * Shows the About window: a version label and an icon-count and sync status line. Window_Loaded
 * fills both, then a one-second DispatcherTimer rebuilds the status line until the window closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Velvotro {

    public partial class fAbout : Window {
        /// <summary>
        /// Read only while a sync is running, so it must be assigned before the window loads
        /// whenever LastSync can be DateTime.MaxValue.
        /// </summary>
        public MainWindow mw;
        DispatcherTimer mUpdateTimer;
        

        public fAbout() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {

            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            lVersion.Content = "Version " + version.ToString(3) + "." + Properties.Settings.Default.LastSeq.ToString();

            mUpdateTimer = new DispatcherTimer();
            mUpdateTimer.Tick += mUpdateTimerTick;
            mUpdateTimer.Interval = new TimeSpan(0, 0, 1); //(hours, minutes, seconds)
            // Filling the label before Start shows status at once instead of after the first tick.
            UpdatelIcons();
            mUpdateTimer.Start();
            Closed += (s, a) => mUpdateTimer.Stop();
        }

        private void mUpdateTimerTick(object sender, EventArgs e) {
            UpdatelIcons();
        }


        private void UpdatelIcons() {
            // Assumes Application.Current is an App and sums its three icon counters.
            App app = System.Windows.Application.Current as App;

            lIcons.Content = (app.AndroidIcons + app.Win8Icons + app.iOS7Icons).ToString() + " icons, " + GetLastSync();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private string GetLastSync() {
            string result = "";
            // DateTime.MaxValue marks a sync in progress, so progress counts from mw are shown
            // instead of elapsed time.
            if (Properties.Settings.Default.LastSync == DateTime.MaxValue) {
                result = string.Format("synchronizing now ({0} of {1} objects)", mw.CurrentSync, mw.TotalSync);
            }
            else
            {
                result = "last sync ";
                TimeSpan diff = DateTime.Now - Properties.Settings.Default.LastSync;
                // Units are tried largest first on floored totals: 26 hours floors to 1 day and
                // reads "yesterday"; 90 minutes gives 0 days, 1 hour, "1 hour ago"; under a minute
                // reads "just finished".
                if (Math.Floor(diff.TotalDays) > 0)
                {
                    if (Math.Floor(diff.TotalDays) == 1) result = result + "yesterday"; else result = result + Math.Floor(diff.TotalDays) + " days ago";
                }
                else if (Math.Floor(diff.TotalHours) > 0)
                {
                    if (Math.Floor(diff.TotalHours) == 1) result = result + "1 hour ago"; else result = result + Math.Floor(diff.TotalHours) + " hours ago";
                }
                else if (Math.Floor(diff.TotalMinutes) > 0)
                {
                    if (Math.Floor(diff.TotalMinutes) == 1) result = result + "1 minute ago"; else result = result + Math.Floor(diff.TotalMinutes) + " minutes ago";
                }
                else result = result + "just finished";
            }
            return result;
        }

      
    } //cClass
   
} //namespace
