/*
 * Settings window that saves two preferences (start with Windows and show in taskbar) and installs
 * icon archives dropped onto it. Both buttons read or write `Settings.Default`, and saving also
 * updates the current user's Run registry key and the main window. A dropped file is checked, then
 * its path and a temp folder go into public fields before a background thread runs `Work`. `Work`
 * unpacks nested per-platform ZIPs, passes each entry's bytes to `app.Database`, builds thumbnails
 * and deletes the temp folder. Progress and completion are marshalled back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Velvotro.Properties;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Velvotro {
  /// <summary>
  /// Interaction logic for fSettings.xaml
  /// </summary>
  public partial class fSettings : Window {
    public fSettings() {
      InitializeComponent();
    }
    
    /// <summary>
    /// Paths of archives that `Work` scans. It is cleared at the start of each run and written only
    /// by the worker thread.
    /// </summary>
    List<string> archives = new List<string>();
    /// <summary>
    /// Set by the drop handler before the worker thread starts, and read by `Work`.
    /// </summary>
    public string ZipfilePath = "";
    public string TemporaryFolderPath = "";

    /// <summary>
    /// Copies the checkbox states into settings, with an indeterminate (null) box counting as
    /// unchecked. It then applies them to the registry and main window, saves and closes.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e) {
      App app = Application.Current as App;
      Settings.Default.RunStart = cbRun.IsChecked??false;
      Settings.Default.ShowInTaskbar = cbShowInTaskBar.IsChecked??false;

      // Opened writable. The assembly path is quoted so paths with spaces survive. `DeleteValue`
      // with `false` does not throw when the value is already absent.
      using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
        if (Settings.Default.RunStart) {
          rk.SetValue("Velvotro", "\"" + Assembly.GetExecutingAssembly().Location + "\"");
        } else {
          rk.DeleteValue("Velvotro", false);
        }
      }

      // Takes effect on the running main window right away, not only after a restart.
      if (Settings.Default.ShowInTaskbar) {
        app.MainWindow.ShowInTaskbar = true;
      } else {
        app.MainWindow.ShowInTaskbar = false;
      }

      Settings.Default.Save();
      Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) {
      cbRun.IsChecked = Settings.Default.RunStart;
      cbShowInTaskBar.IsChecked = Settings.Default.ShowInTaskbar;
    }

    private void Button_Click_3(object sender, RoutedEventArgs e) {
      Close();
    }

    private void mDropGrid_Drop(object sender, DragEventArgs e) {
      if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
        App app = Application.Current as App;
        String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);
        // Only the first dropped file is used.
        if(files.Count() > 0) {
          String TempFolder = System.IO.Path.Combine(app.DocPath, "tmp\\");
          String file = files[0];
          if(!Directory.Exists(TempFolder)) {
            Directory.CreateDirectory(TempFolder);
          }
          String f = System.IO.Path.GetFileName(file);
          try {
            // A name without the marker raises the same exception as an unreadable ZIP, so both
            // show one message and abort. Opening and disposing only probes that the file parses.
            if(!f.Contains("_icons_extended")) { throw new InvalidDataException(); }
            System.IO.Compression.ZipFile.OpenRead(file).Dispose();
          } catch(InvalidDataException) {
            MessageBox.Show(f + " doesn't seem to be a proper archive" + "\r\n" + "\r\n" +
                            "Possible causes:" + "\r\n" +
                            "- This is a third party archive. Velvotro App only supports icons purchased from iconshop.example." + "\r\n" +
                            "- The ZIP archive was extracted and compressed again. Instead, please use the original ZIP file downloaded after the purchase." + "\r\n" +
                            "- Black magic; drop us a message to support@iconshop.example.",
            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
          }
          // These fields must be set before the thread starts, because `Work` reads them.
          TemporaryFolderPath = TempFolder;
          ZipfilePath = file;
          mDropGrid.Visibility = Visibility.Hidden;
          mInstallArchiveGrid.Visibility = Visibility.Visible;
          // Extraction runs off the UI thread. Control updates go through the dispatcher.
          Thread thread = new Thread(Work);
          thread.Start();
        }
      }
    }

    /// <summary>
    /// Shows the no-drop cursor for anything that is not a file list.
    /// </summary>
    private void mDropGrid_DragEnter(object sender, DragEventArgs e) {
      if (!e.Data.GetDataPresent(DataFormats.FileDrop)) {
        e.Effects = DragDropEffects.None;
      }
    }

    private void Work() {
      App app = Application.Current as App;
      System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(ZipfilePath);

      String sFile = System.IO.Path.GetFileName(ZipfilePath);

      archives.Clear();

      UpdateControls("Reading archive", 0, 0);

      // Fewer than 10 entries is treated as a bundle of per-platform ZIPs and extracted to the
      // temp folder. Otherwise the dropped file itself is scanned. Example: 3 entries are
      // extracted, while a file with 200 entries goes straight into `archives`.
      if(zip.Entries.Count() < 10) {
        int i = 1;
        foreach(var f in zip.Entries) {
          try {
            int count = zip.Entries.Count();
            UpdateControls("Extracting from " + sFile + ": " + i.ToString() + " of " + count.ToString(), i, count);
            // The trailing separator keeps the prefix test from matching a sibling folder such as
            // `tmp2`. Entries that resolve outside the temp folder are skipped.
            String baseDir = System.IO.Path.GetFullPath(TemporaryFolderPath);
            if(!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) {
              baseDir += System.IO.Path.DirectorySeparatorChar;
            }
            String path = System.IO.Path.GetFullPath(System.IO.Path.Combine(TemporaryFolderPath, f.FullName));
            if(path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
              f.ExtractToFile(path, true);
              archives.Add(path);
            }
          } catch { /* we don't really care if they will not be extracted */ }
          i++;
        }
      } else {
        archives.Add(ZipfilePath);
      }
      zip.Dispose();

      foreach(String archive in archives) {
        string sZip = System.IO.Path.GetFileName(archive);

        // Every branch either sets `osType` or skips, so names without `windows8`, `iOS7` or
        // `android` are ignored. `windows8` is tested first, so a name containing both `windows8`
        // and `android` maps to `Windows81`.
        var osType = CommonElements.OSTypes.Windows10;

        if(sZip.IndexOf("windows8", StringComparison.CurrentCultureIgnoreCase) != -1) {
          osType = CommonElements.OSTypes.Windows81;
        } else if(sZip.IndexOf("iOS7", StringComparison.CurrentCultureIgnoreCase) != -1) {
          osType = CommonElements.OSTypes.IOS7;
        } else if(sZip.IndexOf("android", StringComparison.CurrentCultureIgnoreCase) != -1) {
          osType = CommonElements.OSTypes.Android4;
        } else {
          continue;
        }

        // A file that is not a valid ZIP throws `InvalidDataException` and is skipped.
        try {
          using(System.IO.Compression.ZipArchive a = System.IO.Compression.ZipFile.OpenRead(archive)) {
            int i = 1;
            foreach(System.IO.Compression.ZipArchiveEntry f in a.Entries) {
              try {
                int count = a.Entries.Count();
                UpdateControls("Extracting from " + sZip + ": " + i.ToString() + " of " + count.ToString(), i, count);
                String name = System.IO.Path.GetFileName(f.FullName);

                // Fills a buffer sized by the entry's uncompressed length one byte per `Read` call
                // until `len` reaches zero. Only the bare file name, without folders, goes to the
                // database.
                System.IO.Stream s = f.Open();
                byte[] buf = new byte[f.Length];
                int len = (int)f.Length;
                int o = 0;
                do {
                  int rl = s.Read(buf, o, 1);
                  o += rl;
                  len -= rl;
                } while(len > 0);
                s.Close();

                app.Database.UpdateBinaryDataForPaid(osType, name, buf);
              } catch { }
              // The counter advances even when an entry fails, so progress still reaches `count`.
              i++;
            }
          }
        } catch(InvalidDataException) { }
        
      }
      // Runs once after all archives are done. The recursive delete also removes the extracted
      // inner ZIPs.
      app.Database.CalculateThumbnails();
      Directory.Delete(TemporaryFolderPath, true);

      // The worker thread cannot touch controls, so the switch to the completion view is queued on
      // the UI thread.
      Dispatcher.BeginInvoke((Action)(() => 
      {
        mInstallArchiveGrid.Visibility = Visibility.Hidden;
        mCompleteGrid.Visibility = Visibility.Visible;
      }));
    }

    /// <summary>
    /// `Invoke` blocks the worker until the UI applies the text and values. The first call passes 0
    /// and 0 while the archive is being opened.
    /// </summary>
    private void UpdateControls(string text, int value, int max_value) {
      Dispatcher.Invoke((Action)(() => {
        lExtractArchive.Content = text;
        mProgress.Maximum = max_value;
        mProgress.Value = value;
      }), DispatcherPriority.Background);
    }
  }
}
