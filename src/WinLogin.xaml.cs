/*
 * Runs a tray-resident window that logs in to a Google contacts broker and synchronises contacts
 * with a local source, WAB or Outlook 2007, at login and then on a timer. The constructor reads
 * the title and version, loads saved settings from a per-user registry key into the controls, and
 * builds the tray icon and its menu. The first Login press checks the interval, initialises the
 * BrokerBank, runs Sync and starts the timer. After that, further presses, timer ticks and the
 * tray Sync item all call Sync. The registry key holds the shared state: Sync writes the time and
 * error flag there, and closing writes the settings back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Navigation;

using Microsoft.Win32;
using HamsterSyncDll;

using NotifyIcon = System.Windows.Forms.NotifyIcon;
using System.Windows.Forms;
using System.Drawing;

namespace HamsterSync2
{
    public partial class WinLogin : Window
    {
        #region Members

        /// <summary>
        /// Hidden while the window is open; HideMainWnd makes it visible and OnClose disposes it.
        /// </summary>
        private NotifyIcon _trayIcon;
        private ContextMenuStrip _trayMenu;
        /// <summary>
        /// Raises OnSyncEvent only after a successful login subscribes it. As a Windows Forms timer
        /// it ticks on the UI thread, so Sync can touch the controls directly.
        /// </summary>
        private Timer _syncTimer = new Timer();

        private ToolStripMenuItem _mnuExit;
        private ToolStripMenuItem _mnuOpen;

        /// <summary>
        /// Created on each first-login attempt and passed to the Synchronizer that every Sync call
        /// builds.
        /// </summary>
        public BrokerBank _brokerBank;

        /// <summary>
        /// True only after InitializeGoogleBroker succeeds; it switches btnLogin to syncing and
        /// btnCancel to hiding. Exit clears it.
        /// </summary>
        private bool _isLogin;
        private String _programName;
        private String _programVersion;
        /// <summary>
        /// Opened writable by InitFromRegTree. It stays null when the settings subkey is absent,
        /// and btnLogin_Click and OnClose check for that.
        /// </summary>
        private RegistryKey hkcu; // current user

        private string _userName = string.Empty;
        #endregion

        #region Construction & destruction
        public WinLogin()
        {
            InitializeComponent();

            // Get application version
            Assembly assembly = Assembly.GetEntryAssembly();
            // Title and file version are read before the registry, because InitFromRegTree puts
            // them into the report line.
            object[] attributes = assembly.GetCustomAttributes(true);
            foreach (object attribute in attributes)
            {
                // An exact type match; if an attribute is absent its field stays null.
                if (attribute.GetType() == typeof(AssemblyTitleAttribute))
                {
                    _programName = ((AssemblyTitleAttribute)attribute).Title;
                }

                if (attribute.GetType() == typeof(AssemblyFileVersionAttribute))
                {
                    _programVersion = ((AssemblyFileVersionAttribute)attribute).Version;
                }
            }

            // Read settings from registry
            InitFromRegTree();

            // Initialize tray icon
            Uri uri = new Uri("pack://application:,,,/HamsterSync2;component/icons/hamster.ico");

            Stream stream = System.Windows.Application.GetResourceStream(uri).Stream;
            _trayIcon = new NotifyIcon();
            _trayIcon.Icon = new Icon(stream);

            // The icon stays hidden until the window is hidden to the tray.
            _trayIcon.Visible = false;
            _trayMenu = new ContextMenuStrip();

            // Menu order is Sync, Open, separator, Exit, and Sync goes straight to OnSyncEvent.
            _mnuOpen = new ToolStripMenuItem();
            _mnuOpen.Text = "Sync";
            _mnuOpen.Click += OnSyncEvent;
            _trayMenu.Items.Add(_mnuOpen);

            _mnuOpen = new ToolStripMenuItem();
            _mnuOpen.Text = "Open";
            _mnuOpen.Click += new System.EventHandler(this.mnuOpen_Click);
            _trayMenu.Items.Add(_mnuOpen);

            _trayMenu.Items.Add(new ToolStripSeparator());

            _mnuExit = new ToolStripMenuItem();
            _mnuExit.Text = "Exit";
            _mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            _trayMenu.Items.Add(_mnuExit);

            _trayIcon.ContextMenuStrip = _trayMenu;
            // Double-click reopens the window, clicking a balloon turns later balloons off, and
            // hovering refreshes the tooltip.
            _trayIcon.DoubleClick += new System.EventHandler(this.TrayIcon_DoubleClick);
            _trayIcon.BalloonTipClicked += new System.EventHandler(this.TrayIcon_TipClick);
            _trayIcon.MouseMove += new System.Windows.Forms.MouseEventHandler(TrayIcon_MouseMove);

            // check system platform
            // Only major versions 5 and 6 are handled; other versions leave both local sources as
            // the XAML sets them, and Windows 2000 (5.0) is given no special case.
            Version vs = Environment.OSVersion.Version;
            switch (vs.Major)
            {
                case 5: // XP or Server2003
                    if (vs.Minor != 0)
                    {
                        rbWab.IsEnabled = true;
                    }
                    break;
                case 6: // Vista / Win7
                    rbWab.IsEnabled = false;
                    rbWab.IsChecked = false;
                    rbOutlook2007.IsChecked = true;
                    break;
            }
        }
        #endregion

        #region Init & Fini
        /// <summary>
        /// Loads saved settings into the controls. Any failure (missing key, missing value, wrong
        /// type) lands in the catch, which turns the report red with the reinstall text. Values
        /// after the failing one are not read, so their controls keep their XAML or platform
        /// defaults.
        /// </summary>
        private void InitFromRegTree()
        {
            try
            {
                hkcu = Registry.CurrentUser;
                // Opened writable because Sync, TrayIcon_TipClick and OnClose write to it. If the
                // subkey is missing, OpenSubKey returns null, hkcu becomes null and the next
                // GetValue throws into the catch.
                hkcu = hkcu.OpenSubKey(@"Software\HamsterSync2\", true);

                // Sync interval
                int value = (int)hkcu.GetValue("SyncInterval");
                // The (int) cast above throws if SyncInterval is missing or not a DWORD, ending
                // the load here.
                tbInterval.Text = value.ToString();

                // User Name
                String userName = (string)hkcu.GetValue("UserName");
                tbUserName.Text = userName;

                value = (int)hkcu.GetValue("UserNameSave");
                if (value == 1)
                {
                    cbRemName.IsChecked = true;
                }

                // Local contacts source
                String localSource = (string)hkcu.GetValue("LocalSource");
                // An unknown or missing string selects no button, leaving the earlier choice in
                // place.
                if (localSource == "Wab")
                {
                    rbWab.IsChecked = true;
                }
                else if (localSource == "Outlook2007")
                {
                    rbOutlook2007.IsChecked = true;
                }

                // Sync operation
                String syncOpt = (string)hkcu.GetValue("SyncOpt");
                if (syncOpt == "2Way")
                {
                    rb2way.IsChecked = true;
                }
                else if (syncOpt == "GoogleLocal")
                {
                    rbGoogleLocal.IsChecked = true;
                }
                else if (syncOpt == "LocalGoogle")
                {
                    rbLocalGoogle.IsChecked = true;
                }

                // Report last sync time
                String lastSyncTime = (String)hkcu.GetValue("LastSyncTime");
                if (lastSyncTime != String.Empty)
                {
                    tbReport.Text = _programName + " Ver " + _programVersion +
                        " Last sync time:" + lastSyncTime;

                    // Sync writes LastSyncError as a bool, which the registry stores as the text
                    // "True" or "False", so the comparison is against text.
                    if (((string)hkcu.GetValue("LastSyncError")) == "True")
                    {
                        ShowSyncError();
                    }
                }
            }
            catch (Exception ex)
            {
                tbReport.Foreground = new SolidColorBrush(Colors.Red);
                tbReport.Text = HamsterSync2.Properties.Resources.Reinstall;
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Appends to the current report text, so it must run after the time line is set. It then
        /// adds a link to errorrpt.htm in the user's temp folder, which HandleRequestNavigate
        /// opens.
        /// </summary>
        private void ShowSyncError()
        {
            tbReport.Text += ", some contacts are ignored, ";

            Run rn = new Run("check detail");
            Hyperlink hl = new Hyperlink(rn);
            // GetTempPath returns a path ending in a backslash, so plain concatenation gives a
            // valid file path.
            hl.NavigateUri = new Uri(Path.GetTempPath() + "errorrpt.htm");
            hl.RequestNavigate += new RequestNavigateEventHandler(HandleRequestNavigate);
            tbReport.Inlines.Add(hl);
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// Hides the icon and closes; OnClose does the rest of the teardown and saves the settings.
        /// </summary>
        private void mnuExit_Click(System.Object sender, System.EventArgs e)
        {
            _trayIcon.Visible = false;
            _isLogin = false;
            Close();
        }

        private void mnuOpen_Click(System.Object sender, System.EventArgs e)
        {
            Show();
        }

        private void mnuSync_Click(System.Object sender, System.EventArgs e)
        {
            Sync();
        }

        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            Show();
        }

        /// <summary>
        /// Writes 0 so HideMainWnd shows no more balloons. The setting persists across runs, since
        /// nothing in this window sets it back to 1.
        /// </summary>
        private void TrayIcon_TipClick(object sender, EventArgs e)
        {
            hkcu.SetValue("ShowNotification", 0);
        }

        /// <summary>
        /// Shows the last sync time over the icon. The balloon-click handler stays attached, so
        /// clicking the balloon still turns notifications off.
        /// </summary>
        private void TrayIcon_MouseMove(object sender, EventArgs e)
        {
            _trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _trayIcon.BalloonTipTitle = "Last sync time";

            try
            {
                String lastSyncTime = (String)hkcu.GetValue("LastSyncTime");
                if (lastSyncTime != String.Empty)
                {
                    // The tooltip shows title, version and time on two lines. Anything thrown
                    // while reading the value or setting Text, including a null key, is only
                    // traced.
                    _trayIcon.Text = _programName + " Ver " + _programVersion +
                        "\nLast sync time:" + lastSyncTime;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Settings are written to the registry on close. If the key never opened, nothing is
        /// written. However the window is closed, the timer stops and the tray icon goes.
        /// </summary>
        private void OnClose(Object sender, System.ComponentModel.CancelEventArgs args)
        {
            // Stopped and disposed before the null check so they are released even when no
            // settings can be saved.
            _syncTimer.Stop();
            _trayIcon.Dispose();

            if (hkcu == null)
            {
                return;
            }

            if (cbRemName.IsChecked == true)
            {
                hkcu.SetValue("UserName", tbUserName.Text);
                hkcu.SetValue("UserNameSave", 1);
            }
            else
            {
                hkcu.SetValue("UserName", String.Empty);
                hkcu.SetValue("UserNameSave", 0);
            }

            // If neither source is checked, LocalSource keeps its stored value; SyncOpt below
            // behaves the same way.
            if (rbWab.IsChecked == true)
            {
                hkcu.SetValue("LocalSource", "Wab");
            }
            else if (rbOutlook2007.IsChecked == true)
            {
                hkcu.SetValue("LocalSource", "Outlook2007");
            }

            if (rb2way.IsChecked == true)
            {
                hkcu.SetValue("SyncOpt", "2Way");
            }
            else if (rbGoogleLocal.IsChecked == true)
            {
                hkcu.SetValue("SyncOpt", "GoogleLocal");
            }
            else if (rbLocalGoogle.IsChecked == true)
            {
                hkcu.SetValue("SyncOpt", "LocalGoogle");
            }

            // The default only initialises the local. When parsing fails, the catch skips
            // SetValue, so the registry keeps its previous interval.
            int interval = 180;
            try
            {
                interval = int.Parse(tbInterval.Text);
                hkcu.SetValue("SyncInterval", interval);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// After login it only hides to the tray, so timed syncs keep running; before login it
        /// closes the window.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isLogin)
            {
                HideMainWnd();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Works as Login before a successful login and as Sync after it; only the first path
        /// validates input.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLogin)
            {
                // Sync records its results through hkcu, so nothing proceeds without the settings
                // key.
                if (hkcu == null)
                {
                    tbReport.Foreground = new SolidColorBrush(Colors.Red);
                    tbReport.Text = HamsterSync2.Properties.Resources.Reinstall;
                    return;
                }

                int interval = 180;
                try
                {
                    interval = int.Parse(tbInterval.Text);
                }
                catch
                {
                    tbReport.Foreground = new SolidColorBrush(Colors.Red);
                    tbReport.Text = "Please input a number in interval box";
                    return;
                }

                // The range is 0 to 10080 inclusive. 0 disables timed sync, and 10080 is 7 * 24 *
                // 60 minutes; 10080 * 60000 = 604,800,000 ms still fits in an int.
                if (interval < 0 || interval > 10080) // a week : 7 * 24 * 60
                {
                    tbReport.Foreground = new SolidColorBrush(Colors.Red);
                    tbReport.Text = "Interval should be between 0 and 10080 minutes (one week)";
                    return;
                }

                // The window hides and the balloon appears before the broker is initialised. On
                // failure the code below re-shows the window and hides the icon again.
                HideMainWnd();

                // Initialize Broker by user name and password
                _brokerBank = new BrokerBank();
                // A false result takes the failure branch and leaves _isLogin false, so the next
                // press tries to log in again.
                bool inited = _brokerBank.InitializeGoogleBroker(tbUserName.Text, pbPassword.Password);

                if (!inited) // Failed
                {
                    // show warning icon
                    BitmapImage target = new BitmapImage();
                    target.BeginInit();
                    target.UriSource = new Uri("pack://application:,,,/HamsterSync2;component/icons/hamster_error.gif");
                    target.EndInit();
                    imLogo.Source = target;

                    Show();
                    _trayIcon.Visible = false;

                    // show warning message
                    tbReport.Foreground = new SolidColorBrush(Colors.Red);
                    tbReport.Text = HamsterSync2.Properties.Resources.LoginFailed;
                    return;
                }

                tbReport.Foreground = new SolidColorBrush(Colors.Green);
                tbReport.Text = HamsterSync2.Properties.Resources.LoginSuccessful;

                _isLogin = true;

                btnCancel.Content = "Hide";
                btnLogin.Content = "Sync";

                // Credentials are locked because the broker has already been built from them.
                tbUserName.IsEnabled = false;
                pbPassword.IsEnabled = false;

                Sync();

                // Tick is subscribed on the successful login only, because every later Sync press
                // takes the logged-in branch; subscribing again would run Sync once per
                // subscription on each tick. 0 minutes means no timed sync, and the timer, whose
                // Interval must be above 0, is not started. Example: 180 minutes gives 180 * 60 *
                // 1000 = 10,800,000 ms.
                _syncTimer.Tick += new EventHandler(OnSyncEvent);
                if (interval > 0)
                {
                    _syncTimer.Interval = interval * 60 * 1000; // millisecond
                    _syncTimer.Start();
                }

                return;
            }

            // Logged-in path: hide to the tray and sync at once. The timer keeps running on its
            // own schedule.
            HideMainWnd();
            Sync();
        }

        /// <summary>
        /// Builds a fresh Synchronizer over _brokerBank for each run and takes the mode and local
        /// source from the radio buttons. It then records the time and error flag in the registry
        /// and the report.
        /// </summary>
        private void Sync()
        {
            // If no mode button is checked, the zero value of SyncMode is passed.
            SyncMode syncMode = new SyncMode();
            if (rb2way.IsChecked == true)
            {
                syncMode = SyncMode.Sync2Way;
            }
            else if (rbLocalGoogle.IsChecked == true)
            {
                syncMode = SyncMode.LocalToGoogle;
            }
            else if (rbGoogleLocal.IsChecked == true)
            {
                syncMode = SyncMode.GoogleToLocal;
            }

            bool hasSyncError = false;
            Synchronizer syncEngine = new Synchronizer(_brokerBank);
            // With neither source checked no sync runs, and the time is still recorded with
            // hasSyncError false.
            if (rbOutlook2007.IsChecked == true)
            {
                if (!syncEngine.SyncOutlookGoogle(syncMode))
                {
                    hasSyncError = true;
                }
            }
            else if (rbWab.IsChecked == true)
            {
                if (!syncEngine.SyncWabGoogle(syncMode))
                {
                    hasSyncError = true;
                }
            }

            // record sync time
            String curTime = DateTime.Now.ToString();
            // DateTime.Now.ToString() uses the current culture. The same string is shown in the
            // report and later in the tray tooltip.
            hkcu.SetValue("LastSyncTime", curTime);
            // The bool is stored as the text "True" or "False", which InitFromRegTree compares
            // against.
            hkcu.SetValue("LastSyncError", hasSyncError);

            // show report
            tbReport.Foreground = new SolidColorBrush(Colors.Green);
            // Replaces the whole report, including any earlier error link, before ShowSyncError
            // appends a new one.
            tbReport.Text = "Last sync time: " + curTime;

            if (hasSyncError)
            {
                ShowSyncError();
            }
        }

        /// <summary>
        /// Shared handler for timer ticks and the tray Sync item.
        /// </summary>
        public void OnSyncEvent(System.Object source, System.EventArgs e)
        {
            Sync();
        }
        #endregion

        #region Tool functions
        /// <summary>
        /// Hides the window to the tray and shows a balloon unless a balloon click has turned
        /// notifications off. A missing ShowNotification value or a null key throws into the catch
        /// and leaves value at 1, so the balloon shows.
        /// </summary>
        private void HideMainWnd()
        {
            Hide();
            _trayIcon.Visible = true;

            // Check notification enable status
            int value = 1;
            try
            {
                value = (int)hkcu.GetValue("ShowNotification");
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            if (value == 1) // enabled
            {
                _trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                _trayIcon.BalloonTipTitle = HamsterSync2.Properties.Resources.SystemTrayTitle;
                _trayIcon.BalloonTipText = HamsterSync2.Properties.Resources.SysTrayMessage;
                // 400 is the balloon timeout in milliseconds.
                _trayIcon.ShowBalloonTip(400);
            }
        }

        /// <summary>
        /// Opens the error report in the first browser that starts, trying iexplore.exe, then
        /// chrome.exe, then firefox.exe. Process.Start throws when an executable cannot be found,
        /// and each catch moves on to the next one. e.Handled is set only after a successful
        /// launch.
        /// </summary>
        private void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            // 1st try: use IE
            try
            {
                Process cmd = new Process();
                cmd.StartInfo.FileName = "iexplore.exe";
                cmd.StartInfo.Arguments = "\"" + ((Hyperlink) sender).NavigateUri.ToString() + "\"";
                cmd.Start();

                e.Handled = true;
                return;
            }
            catch
            {
            }

            // 2nd try: use Chrome
            try
            {
                Process cmd = new Process();
                cmd.StartInfo.FileName = "chrome.exe";
                cmd.StartInfo.Arguments = "\"" + ((Hyperlink)sender).NavigateUri.ToString() + "\"";
                cmd.Start();

                e.Handled = true;
                return;
            }
            catch
            {
            }

            // 3rd try: use Firefox
            try
            {
                Process cmd = new Process();
                cmd.StartInfo.FileName = "firefox.exe";
                cmd.StartInfo.Arguments = "\"" + ((Hyperlink)sender).NavigateUri.ToString() + "\"";
                cmd.Start();

                e.Handled = true;
                return;
            }
            catch
            {
            }

            // Reached only when all three launches have thrown.
            System.Windows.MessageBox.Show("It seems that you don't have a web browser on your system");
            Trace.WriteLine("No browser was found in local system");
        }
        #endregion
    }
}
