/*
 * Runs a tray-resident window that periodically pulls changed documents from a remote server and
 * writes them into the application's local database. The update timer's tick stops the timer,
 * records the starting sequence and launches a background worker. The worker reads the change feed
 * and fetches each document on the thread pool. It then applies the documents in feed order and
 * advances the saved LastSeq, and its completion handler restores the tray icon and rearms the
 * timer for an hour. While a run is active, the animation timer swaps the tray icons and shows
 * progress from the static CurrentSync and TotalSync counters. Closing the window only hides it
 * unless Exit was chosen from the tray menu.
 */
namespace Velvotro
{
    using CommonElements;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    public partial class MainWindow : CustomWindow.StandardWindow
    {
        /// <summary>
        /// Work list of one run, filled from the change feed and drained in order; it is static so
        /// the thread-pool callback and the worker share it, and it is replaced on every run.
        /// </summary>
        private static List<UpdateAtom> _IDList;
        /// <summary>
        /// Set once ShowWindow has placed the window near the tray, so later shows keep the window
        /// wherever it is.
        /// </summary>
        private bool WasMoved;
        public bool Locked;
        /// <summary>
        /// Set only by the Exit menu item; Window_Closing reads it to choose between hiding the
        /// window and shutting down.
        /// </summary>
        private bool RealExit;
        protected System.Windows.Forms.NotifyIcon ni;
        protected System.Windows.Forms.Timer mAnimationTimer;
        protected System.Windows.Forms.Timer mUpdateTimer;
        protected BackgroundWorker mUpdateWorker;
        protected System.Windows.Forms.ContextMenu cm;
        protected System.Windows.Forms.MenuItem miSettings;
        protected System.Windows.Forms.MenuItem miFaq;
        protected System.Windows.Forms.MenuItem miVideoTutorial;
        protected System.Windows.Forms.MenuItem miExit;
        private static string _login = "YOUR_LOGIN";
        private static string _password = "YOUR_PASSWORD";
        private static string _domain = "sync.example";
        /// <summary>
        /// Base address for every request, built once in the static constructor from _domain.
        /// </summary>
        private static string _host;
        /// <summary>
        /// Sequence the change feed is read from; it is copied from the saved LastSeq at each timer
        /// tick before the worker starts.
        /// </summary>
        private static string _sequence = "0";
        /// <summary>
        /// Progress counters written by the worker thread and read by the animation tick; TotalSync
        /// is the number of feed entries, CurrentSync how many have been taken off the list.
        /// </summary>
        private static long _CurrentSync = 0L;
        private static long _TotalSync = 0L;
        /// <summary>
        /// Selects which of the two updating icons is shown next; toggles between 1 and 2.
        /// </summary>
        protected int animationFrame = 1;

        public long CurrentSync
        {
            get
            {
                return _CurrentSync;
            }
        }

        public long TotalSync
        {
            get
            {
                return _TotalSync;
            }
        }

        static MainWindow()
        {
            _host = "https://" + _domain + ":4984/sync_gateway";
        }

        /// <summary>
        /// Событие заверешения выполнения потока. Скрывает анимацию, выводит подсказку и иконку
        /// </summary>
        private void mUpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork returns, also when DoWork swallowed an exception, so the tray goes
            // back to its idle icon and text after every run.
            this.mAnimationTimer.Stop();
            this.UpdateNotifyIcon(Velvotro.Properties.Resources.tray_icon);
            this.ni.Text = "Velvotro App";
            Velvotro.Properties.Settings.Default.LastSync = System.DateTime.Now;
            Velvotro.Properties.Settings.Default.Save();
            // After a run the check repeats hourly (3600000 ms) instead of the constructor's first
            // delay; the tick handler stopped the timer, so this restarts it.
            this.mUpdateTimer.Interval = 3600000;
            this.mUpdateTimer.Start();
        }

        /// <summary>
        /// Собственно, обновление данных с сервера
        /// </summary>
        /// 
        private void mUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            App singleton = Application.Current as App;
            Console.WriteLine("Started: " + System.DateTime.Now.ToShortTimeString());
            try
            {
                // Asks the server for every change after _sequence; the response's results array
                // holds one entry per document with its id, seq and an optional deleted flag.
                string jsonString = Utilities.MakeGet(_host + "/_changes?since=" + _sequence, _login, _password);
                dynamic jsonDoc = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                int resultsCount = jsonDoc.results.Count; 
                Console.WriteLine("Got " + resultsCount + " results");
                _IDList = new List<UpdateAtom>();
                
                foreach (var jsonResult in jsonDoc.results)
                {
                    UpdateAtom atom = new UpdateAtom();
                    atom.ID = jsonResult.id.ToString();
                    atom.Seq = Convert.ToInt64(jsonResult.seq);
                    // If the deleted value cannot be converted, the failure is ignored and Deleted
                    // keeps its default of false, so the entry is treated as an update.
                    try
                    {
                        atom.Deleted = Convert.ToBoolean(jsonResult.deleted);
                    }
                    catch
                    {
                    }
                    _IDList.Add(atom);
                }

                // TotalSync counts every entry, deleted ones included, since each one is later
                // taken off the list and counted in CurrentSync.
                _TotalSync = _IDList.Count;
                int loadcount = 0;
                // A document that could not be fetched holds LastSeq before it, so the next run fetches it again.
                bool fetchFailed = false;
                // Caps the process-wide pool at 10 worker and 10 I/O threads, which bounds how
                // many document downloads run at once.
                ThreadPool.SetMaxThreads(10, 10);
                for (int i = 0; i < _IDList.Count; i++)
                {
                    try
                    {
                        // Only live documents are downloaded; deleted entries keep a null
                        // doneEvent and JSON and need no fetch.
                        if (!_IDList[i].Deleted)
                        {
                            _IDList[i].doneEvent = new ManualResetEvent(false);
                            ThreadPool.QueueUserWorkItem(new WaitCallback(LoadJSON), _IDList[i]);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message + " " + i.ToString());
                    }
                }
                // Applies results strictly in feed order: the head entry is waited for, removed
                // and then handled, so database writes and LastSeq updates follow sequence order
                // even though downloads finish in any order.
                while (true)
                {
                    UpdateAtom atom = null;
                    lock (_IDList)
                    {
                        if (_IDList.Count == 0) break;
                        atom = _IDList[0];
                        if (atom.doneEvent != null)
                        {
                            atom.doneEvent.WaitOne();
                            atom.doneEvent.Close();
                        }
                        _IDList.RemoveAt(0);
                        // For example, with 10 entries, 9 remain after the first removal and
                        // CurrentSync becomes 1; it reaches TotalSync when the list empties.
                        _CurrentSync = _TotalSync - _IDList.Count;
                        // Entries at or below the saved LastSeq were applied by an earlier run and
                        // are skipped; the continue leaves the lock block and so releases the
                        // lock.
                        if (atom.Seq <= Velvotro.Properties.Settings.Default.LastSeq) continue;
                    }
                    if (!atom.Deleted)
                    {
                        // A null JSON means LoadJSON's download or parse failed for this document.
                        if (atom.JSON == null)
                        {
                            fetchFailed = true;
                            continue;
                        }
                        dynamic d = atom.JSON;
                        long platform_id = singleton.Database.GetPlatformID(d.platform.ToString());
                        long icon_id = singleton.Database.GetIconByTitleAndPlatformID(d.icon_title.ToString(), platform_id);
                        long category_id = 0;
                        long created = 0;
                        // An item whose created value cannot be cast to long is skipped without
                        // writing anything to the database.
                        try
                        {
                            created = (long)d.created;
                        }
                        catch
                        {
                            continue;
                        }
                        // Flattened tag text for the meta record, with each tag followed by a
                        // comma and space, so tags a and b give "a, b, ".
                        string tags = "";
                        foreach (var tag in d.tags)
                        {
                            string s = (string)tag;
                            tags += s + ", ";
                        }
                        // An icon id of zero means no icon with this title exists on the platform,
                        // so a meta record and an icon are created; otherwise the existing icon's
                        // meta is rewritten.
                        if (icon_id == 0)
                        {
                            category_id = singleton.Database.CreateMeta(d.icon_title.ToString(), d.category.ToString(), tags);
                            icon_id = singleton.Database.InsertIcon(created, platform_id, category_id, d.icon_title.ToString());
                        }
                        else
                        {
                            singleton.Database.UpdateMetaByIconId(icon_id, d.icon_title.ToString(), d.category.ToString(), tags);
                        }

                        // Existing tag links are dropped and rebuilt from the document's tags. The
                        // commit sits in finally, so it runs even when a tag step throws, and that
                        // exception then ends the whole run through the outer catch.
                        try
                        {
                            singleton.Database.StartTransaction();
                            singleton.Database.UnlinkTags(icon_id);
                            foreach (var tag in d.tags)
                            {
                                string s = (string)tag;
                                long tag_id = singleton.Database.GetOrCreateTag(s);
                                singleton.Database.LinkTagToIcon(icon_id, tag_id);
                            }
                        }
                        finally
                        {
                            singleton.Database.CommitTransaction();
                        }

                        // PNG files are stored under a size folder and other formats are not. So
                        // format png, size 32, category c and file f give /PNG/32/c/f, while svg
                        // gives /SVG/c/f.
                        string path = "";
                        string ext = d.format.ToString();
                        if (ext == "png")
                        {
                            path = string.Format("/{0}/{1}/{2}/{3}", ext.ToUpper(), d.size.ToString(), d.category.ToString(), d.file_title.ToString());
                        }
                        else
                        {
                            path = string.Format("/{0}/{1}/{2}", ext.ToUpper(), d.category.ToString(), d.file_title.ToString());
                        }
                        long type_id = singleton.Database.GetOrCreateType(ext);
                        int Size = Convert.ToInt32(d.size.ToString());
                        long fileid = singleton.Database.UpdateOrCreateFile(icon_id, path, type_id, Size, 1, atom.ID);
                        // The document carries the file bytes as a base64 string.
                        byte[] data = Convert.FromBase64String(d.data.ToString());
                        singleton.Database.UpdateBinaryDataByID(fileid, data);
                        loadcount++;
                        // LastSeq is saved after each applied item, so an interrupted run resumes
                        // after the last stored document; once any fetch has failed, it stops
                        // moving for the rest of the run.
                        if (!fetchFailed && atom.Seq > Velvotro.Properties.Settings.Default.LastSeq)
                        {
                            Velvotro.Properties.Settings.Default.LastSeq = atom.Seq;
                            Velvotro.Properties.Settings.Default.Save();
                        }
                    }
                    else
                    {
                        // A deleted entry removes the stored file whose record carries this
                        // document id.
                        singleton.Database.DeleteFileByCouchbaseID(atom.ID);
                        loadcount++;
                        if (!fetchFailed && atom.Seq > Velvotro.Properties.Settings.Default.LastSeq)
                        {
                            Velvotro.Properties.Settings.Default.LastSeq = atom.Seq;
                            Velvotro.Properties.Settings.Default.Save();
                        }
                    }
                    // Thumbnails are recalculated in batches: after 101 processed items the
                    // counter resets, and one final pass follows the loop.
                    if (loadcount > 100)
                    {
                        singleton.Database.CalculateThumbnails();
                        loadcount = 0;
                    }

                }
                
                singleton.Database.CalculateThumbnails();
                Console.WriteLine("Last sequence " + jsonDoc.last_seq.ToString());
                // The feed's last_seq also covers entries that were skipped, so it is stored only
                // when every download succeeded.
                if (!fetchFailed)
                {
                    Velvotro.Properties.Settings.Default.LastSeq = jsonDoc.last_seq;
                    Velvotro.Properties.Settings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the run with only a console message; LastSeq keeps whatever the
                // loop saved, and the completion handler still runs.
                Console.WriteLine("Got exception: " + ex.Message);
            }
            Console.WriteLine("Stopped: " + System.DateTime.Now.ToShortTimeString());
        }

        /// <summary>
        /// Собственно, анимация синхронизации. Меняем иконки в лотке
        /// </summary>
        private void mAnimationTimerTick(object sender, EventArgs e)
        {
            // Called once a second while a run is active, alternating between the two updating
            // icons.
            if (animationFrame == 1)
            {
                this.UpdateNotifyIcon(Velvotro.Properties.Resources.updating2);
                animationFrame = 2;
            }
            else
            {
                this.UpdateNotifyIcon(Velvotro.Properties.Resources.updating1);
                animationFrame = 1;
            }

            // Shows progress from the counters the worker updates, for example "Synchronizing (3
            // of 10)".
            this.ni.Text = "Synchronizing (" + _CurrentSync + " of " + _TotalSync + ")";
        }

        /// <summary>
        /// Thread-pool callback that downloads one document by its id and stores the parsed result
        /// on the atom. On failure JSON stays null, and the event is set in finally, so the
        /// worker's WaitOne also returns for a failed item.
        /// </summary>
        private static void LoadJSON(object a)
        {
            UpdateAtom atom = a as UpdateAtom;
            try
            {
                var jsonString = Utilities.MakeGet(_host + "/" + atom.ID, _login, _password);
                atom.JSON = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
            }
            catch (Exception)
            {
                Console.WriteLine(a.ToString());
            }
            finally
            {
                if (atom != null && atom.doneEvent != null)
                {
                    atom.doneEvent.Set();
                }
            }

        }

        /// <summary>
        /// Запуск обновления по таймеру
        /// </summary>
        private void mUpdateTimerTick(object sender, EventArgs e)
        {
            // Stopping the timer first means no second run is started while the worker is busy;
            // the completion handler restarts it. LastSync holds DateTime.MaxValue until the run
            // ends and the current time is written.
            this.mUpdateTimer.Stop();
            Velvotro.Properties.Settings.Default.LastSync = System.DateTime.MaxValue;
            // The feed is read from the last applied sequence saved by earlier runs.
            _sequence = Velvotro.Properties.Settings.Default.LastSeq.ToString();
            Velvotro.Properties.Settings.Default.Save();

            this.ni.Text = "Synchronizing";
            this.mAnimationTimer.Start();
            this.mUpdateWorker.RunWorkerAsync();
        }

        /// <summary>
        ///Создаем контекстное меню и иконку
        /// </summary>
        private void InitializeContextMenu()
        {
            this.miSettings = new System.Windows.Forms.MenuItem();
            this.miFaq = new System.Windows.Forms.MenuItem();
            this.miVideoTutorial = new System.Windows.Forms.MenuItem();
            this.miExit = new System.Windows.Forms.MenuItem();
            this.cm = new System.Windows.Forms.ContextMenu();
            // Initialize cm
            this.cm.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { this.miSettings, this.miFaq, this.miVideoTutorial, this.miExit });
            // Initialize miSettings
            this.miSettings.Index = 0;
            this.miSettings.Text = "Settings...";
            this.miSettings.Click += new EventHandler(this.miSettings_Click);
            // Initialize miFaq
            this.miFaq.Index = 1;
            this.miFaq.Text = "FAQ";
            this.miFaq.Click += new EventHandler(this.miFaq_Click);
            // Initialize miVideoTutorial
            this.miVideoTutorial.Index = 2;
            this.miVideoTutorial.Text = "Video Tutorial";
            this.miVideoTutorial.Click += new EventHandler(this.miVideoTutorial_Click);
            // Initialize miExit
            this.miExit.Index = 3;
            this.miExit.Text = "Exit";
            this.miExit.Click += new EventHandler(this.miExit_Click);
            // The tray icon is created here and carries the context menu; left clicks are routed
            // to ni_Click, which shows the window.
            ni = new System.Windows.Forms.NotifyIcon();
            this.UpdateNotifyIcon(Velvotro.Properties.Resources.tray_icon);
            ni.Visible = true;
            ni.ContextMenu = this.cm;
            this.ni.MouseClick += new System.Windows.Forms.MouseEventHandler(ni_Click);
        }

        /// <summary>
        /// Устанавливает размер иконки в лотке
        /// </summary>
        private void UpdateNotifyIcon(Icon icon)
        {
            // Resizes the given icon to the system small-icon size, then disposes both the passed
            // icon and the icon it replaces, so the tray keeps only the resized copy.
            System.Drawing.Size iconSize = System.Windows.Forms.SystemInformation.SmallIconSize;
            Icon old = ni.Icon;
            ni.Icon = new Icon(icon,iconSize);
            icon.Dispose();
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Конструктор формы
        /// </summary>
        public MainWindow()
        {
            //Запоминаем указатель на окно.
            App singleton = Application.Current as App;
            singleton.mw = this;

            this.InitializeComponent();
            this.InitializeContextMenu();
            this.mAnimationTimer = new System.Windows.Forms.Timer();
            this.mAnimationTimer.Tick += new EventHandler(this.mAnimationTimerTick);
            this.mAnimationTimer.Interval = 1000;
            this.mUpdateTimer = new System.Windows.Forms.Timer();
            this.mUpdateTimer.Tick += new EventHandler(this.mUpdateTimerTick);
            // The first synchronization starts 300000 ms (five minutes) after the window is
            // created; later ones are scheduled by the completion handler.
            this.mUpdateTimer.Interval = 300000;
            this.mUpdateTimer.Start();

            this.mUpdateWorker = new BackgroundWorker();
            this.mUpdateWorker.DoWork += new DoWorkEventHandler(this.mUpdateWorker_DoWork);
            this.mUpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.mUpdateWorker_RunWorkerCompleted);

            if (Velvotro.Properties.Settings.Default.ShowInTaskbar)
            {
                this.ShowInTaskbar = true;
            }
            else
            {
                this.ShowInTaskbar = false;
            }

            //Показать, если первый запуск
            if (Velvotro.Properties.Settings.Default.FirstRun)
            {
                this.ShowWindow();
            }
        }

        /// <summary>
        /// Dispose of our component.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            //Позаботимся о своих компонетах
            if (disposing)
            {
                this.ni.Dispose();
                this.cm.Dispose();
                this.miSettings.Dispose();
                this.miFaq.Dispose();
                this.miVideoTutorial.Dispose();
                this.miExit.Dispose();
            }
        }

        /// <summary>
        /// Обработка контекстного меню
        /// </summary>
        public void miExit_Click(object sender, EventArgs e)
        {
            // Выходим
            this.RealExit = true; 
            this.Close();
        }

        private void miVideoTutorial_Click(object sender, EventArgs e)
        {
            //Уходим на видетутор
            Process.Start("http://www.appsite.example/tutorial/");
        }

        private void miFaq_Click(object sender, EventArgs e)
        {
            //Уходим на FAQ
            Process.Start("http://www.appsite.example/faq/");
        }

        private void miSettings_Click(object sender, EventArgs e)
        {
            //Вызываем настройки
            fSettings f1 = new fSettings();
            f1.ShowDialog();

        }

        /// <summary>
        /// Показать окно
        /// </summary>
        public void ShowWindow()
        {
            // Positioning only happens when the window is hidden; a visible window is just raised
            // and activated.
            if (this.Visibility == System.Windows.Visibility.Hidden)
            {
                // Visibility is changed through the window's dispatcher.
                this.Dispatcher.Invoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                        this.Visibility = System.Windows.Visibility.Visible
                    )
                );
                // The window is placed next to the tray only on its first show; later shows keep
                // its current position.
                if (!WasMoved)
                {
                    int width, height;
                    // Converts the window size into pixels so it can be compared with screen and
                    // tray coordinates, which are in pixels.
                    Utilities.TransformToPixels(this.Width, this.Height, out width, out height);

                    int offset = 5; //Отступ от нижнего края            
                    Rectangle screenPos = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
                    Rectangle trayPos = GetTrayRectangle();
                    int x, y;
                    // Clamps the tray corner into the working area of the screen under the cursor.
                    // For example, with the working area ending at x 1920, a width of 300 and the
                    // tray left at 1700, 1700 + 300 + 5 exceeds 1920, so x becomes 1920 - 300 - 5
                    // = 1615.
                    if (trayPos.Left + width + offset > (screenPos.Left + screenPos.Width))
                        x = (screenPos.Left + screenPos.Width) - width - offset;
                    else if (trayPos.Left < screenPos.Left) x = screenPos.Left + offset;
                    else x = trayPos.Left;
                    if (trayPos.Top + height + offset > (screenPos.Top + screenPos.Height))
                        y = (screenPos.Top + screenPos.Height)- height - offset;
                    else if (trayPos.Top < screenPos.Top) y = screenPos.Top + offset;
                    else y = trayPos.Top;
                    double xPos, yPos;
                    // Converts the pixel position back to the window's own units before assigning
                    // Left and Top.
                    Utilities.TransformToPoints(x, y, out xPos, out yPos);
                    this.Left = xPos;
                    this.Top = yPos;
                    this.WasMoved = true;
                }
            }
            this.Topmost = true;
            this.Activate();
        }

        private void ni_Click(object Sender, System.Windows.Forms.MouseEventArgs e)
        {
            //Показываем программу по клику на иконку
            if (e.Button == System.Windows.Forms.MouseButtons.Left) this.ShowWindow();
        }

        /// <summary>
        /// Обработка закрытия окна
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Если мы не выходим, то прячем
            if (!this.RealExit)
            {
                this.Topmost = false;
                this.Visibility = System.Windows.Visibility.Hidden;
                // Cancelling the close keeps the window and its tray icon alive; only the Exit
                // menu path lets the close go ahead.
                e.Cancel = true;
                //Если первый раз, то всплываем и сообщаем, что все на месте
                if (Velvotro.Properties.Settings.Default.FirstRun)
                {
                    ni.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    ni.BalloonTipText = "Velvotro App is still here";
                    ni.BalloonTipTitle = "Velvotro App";
                    ni.ShowBalloonTip(10000);
                    Velvotro.Properties.Settings.Default.FirstRun = false;
                    Velvotro.Properties.Settings.Default.Save();
                };
            }
            else
            {
                //Уничтожаем иконку в лотке и выходим
                ni.Visible = false;
                // The icon is hidden and cleared before the application shuts down.
                ni.Icon = null;
                System.Windows.Application.Current.Shutdown();
            }
        }

        public static IntPtr GetTrayHandle()
        {
            // Looks up the taskbar window by class name and then its notification-area child;
            // returns IntPtr.Zero when the taskbar is not found.
            IntPtr hWndTray = NativeMethods.FindWindow("Shell_TrayWnd", null);

            if (!hWndTray.Equals(IntPtr.Zero))
            {
                return NativeMethods.FindWindowEx(hWndTray, IntPtr.Zero, "TrayNotifyWnd", IntPtr.Zero);
            }

            return IntPtr.Zero;
        }

        static public Rectangle GetTrayRectangle()
        {
            RECT r;
            NativeMethods.GetWindowRect(GetTrayHandle(), out r);
            // Width and height add 1 to the edge difference, so left 100 and right 199 give a
            // width of 100.
            return new Rectangle(new System.Drawing.Point(r.left, r.top),
                                         new System.Drawing.Size(r.right - r.left + 1,
                                                  r.bottom - r.top + 1));
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.sb.MainGrid.Focus();
        }
    }
}
