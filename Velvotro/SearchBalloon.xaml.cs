/*
 * A user control whose About handler opens the about window modally over the main window.
 */
using System.Windows;
using System.Windows.Controls;

namespace Velvotro {
    public partial class SearchBalloon : UserControl {

        public SearchBalloon() {
            InitializeComponent();
        }

        private void About_Click(object sender, RoutedEventArgs e) {
            App app = Application.Current as App;
            fAbout f = new fAbout();
            // fAbout reads mw while a sync runs.
            f.mw = app.mw;
            // Setting Owner keeps the dialog above the main window.
            f.Owner = app.mw;
            f.ShowDialog();
        }
    } //cClass
} //namespace
