/*
 * Shows the pairing details as text and a QR code, keeps a searchable list of the newest scans,
 * and shows status dots for the server, the phone and keyboard output. Server events reach the
 * window through handlers that marshal onto the UI thread with Dispatcher.Invoke, so they may be
 * raised from any thread. Check boxes, radio buttons and the daily scan count write straight into
 * the shared settings and save them at once, and saving also reapplies them to the server. Closing
 * the window only hides it, so the tray can show it again.
 */
using System.Windows;
using System.Windows.Data;
using WifiScannerReceiver.Helpers;
using WifiScannerReceiver.Models;
using WifiScannerReceiver.Services;

namespace WifiScannerReceiver;

public partial class MainWindow : Window
{
    /// <summary>
    /// New rows go in at index 0 and the oldest are trimmed from the end, so the 501st scan removes
    /// the row that arrived first.
    /// </summary>
    private const int MaxHistoryRows = 500;

    private readonly AppServices _services;
    /// <summary>
    /// _rows holds every kept row. The list binds to _historyView, the default view over _rows, so
    /// the search filter hides rows without removing them.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ScanRow> _rows = new();
    private readonly System.ComponentModel.ICollectionView _historyView;
    /// <summary>
    /// Holds the data that the copy-last-scan button copies. An empty value leaves the button
    /// disabled.
    /// </summary>
    private string _lastScanData = "";
    /// <summary>
    /// These three fields keep the values from the last successful pairing refresh, so the copy
    /// buttons copy what is on screen. If a refresh fails they keep their previous values.
    /// </summary>
    private string _pairingHost = "";
    private int _pairingPort;
    private string _pairingToken = "";
    /// <summary>
    /// Only one feedback timer is live at a time. Each new message stops the old timer and replaces
    /// it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _copyFeedbackTimer;
    /// <summary>
    /// Counts scans for this window instance only. It starts at zero and is never saved, unlike the
    /// daily count in settings.
    /// </summary>
    private int _sessionScanCount;

    public MainWindow(AppServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        InitializeComponent();

        _historyView = CollectionViewSource.GetDefaultView(_rows);
        _historyView.Filter = HistoryFilter;
        ScanList.ItemsSource = _historyView;

        // Enter takes priority if both suffix flags are set. None is selected when neither is set.
        if (_services.Settings.SuffixEnter)
            RbSuffixEnter.IsChecked = true;
        else if (_services.Settings.SuffixTab)
            RbSuffixTab.IsChecked = true;
        else
            RbSuffixNone.IsChecked = true;
        ChkBeep.IsChecked = _services.Settings.BeepOnScan;
        ChkKeyboard.IsChecked = _services.Settings.KeyboardOutputEnabled;
        ChkStartMinimized.IsChecked = _services.Settings.StartMinimized;

        // The filter reads the search box on every refresh, so each keystroke re-filters the list
        // and updates the count.
        TxtHistorySearch.TextChanged += (_, _) =>
        {
            _historyView.Refresh();
            UpdateHistoryCount();
        };

        _services.Server.PairingChanged += RefreshPairing;
        _services.Server.ScanReceived += OnScanReceived;
        // These handlers touch controls, so each one hops onto the UI thread through
        // Dispatcher.Invoke.
        _services.Server.ClientConnected += device =>
            Dispatcher.Invoke(() => UpdatePhoneStatus(device));
        _services.Server.ClientDisconnected += () =>
            Dispatcher.Invoke(() => UpdatePhoneStatus(null));
        _services.Server.StatusChanged += _ => Dispatcher.Invoke(RefreshStatusIndicators);
        _services.Server.KeyboardStatusChanged += msg => Dispatcher.Invoke(() =>
        {
            TxtPermStatus.Text = msg;
            RefreshStatusIndicators();
        });

        // Fills every display once from the current state, because the events above only report
        // later changes.
        RefreshPairing();
        RefreshPermissionStatus();
        RefreshStatusIndicators();
        // Resets and saves the daily count first if the stored date is not today, so the display
        // below shows a current number.
        EnsureTodayCount();
        UpdateScanCountDisplay();
        UpdateHistoryCount();
        UpdateStatus(_services.Server.ConnectedDevice != null
            ? $"Connected: {_services.Server.ConnectedDevice}"
            : "Waiting for phone…");

        // Cancelling the close keeps this window object alive and hidden. The app keeps running in
        // the tray and ends only through its exit path.
        Closing += (_, e) =>
        {
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Callable from any thread, including the tray menu, because the work is dispatched to the UI
    /// thread. On failure the labels show the error, and the QR image and the cached fields keep
    /// their earlier values.
    /// </summary>
    public void RefreshPairing()
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                var info = _services.Server.GetPairingInfo();
                _pairingHost = info.Host;
                _pairingPort = info.Port;
                _pairingToken = info.Token;

                TxtIp.Text = $"PC IP: {info.Host}";
                TxtPort.Text = $"Port: {info.Port}";
                TxtToken.Text = $"Pairing code: {info.Token}";
                // The QR code encodes the pairing info as JSON, so the phone receives host, port
                // and token in one scan.
                ImgQr.Source = QrCodeHelper.CreateQrImage(info.ToQrJson());
            }
            catch (Exception ex)
            {
                TxtIp.Text = "PC IP: (error)";
                TxtPort.Text = "";
                TxtToken.Text = $"Error loading QR: {ex.Message}";
            }
        });
    }

    private void OnScanReceived(ScanLogEntry entry)
    {
        Dispatcher.Invoke(() =>
        {
            _lastScanData = entry.Data;
            // An empty payload shows a dash as the last scan but still adds a row and counts as a
            // scan.
            TxtLastScan.Text = string.IsNullOrEmpty(entry.Data) ? "—" : entry.Data;
            BtnCopyLastScan.IsEnabled = !string.IsNullOrEmpty(entry.Data);

            _rows.Insert(0, new ScanRow(entry));
            while (_rows.Count > MaxHistoryRows)
                _rows.RemoveAt(_rows.Count - 1);

            IncrementScanCount();
            UpdateHistoryCount();
        });
    }

    /// <summary>
    /// Filter predicate for the history view. The trimmed query is matched as a case-insensitive
    /// substring of data, symbology or device. For example, "abc" matches data "XABCY". An empty
    /// query shows every row.
    /// </summary>
    private bool HistoryFilter(object item)
    {
        if (item is not ScanRow row)
            return false;

        // The null-conditional access gives a null query, and so shows all rows, if the search box
        // or its text is missing.
        var query = TxtHistorySearch?.Text?.Trim();
        if (string.IsNullOrEmpty(query))
            return true;

        return row.Data.Contains(query, StringComparison.OrdinalIgnoreCase)
               || row.Symbology.Contains(query, StringComparison.OrdinalIgnoreCase)
               || row.Device.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares the stored date with today's local date in a fixed format. When they differ, for
    /// example on the first scan after midnight, the daily count resets to zero and is saved.
    /// </summary>
    private void EnsureTodayCount()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (_services.Settings.ScanCountDate != today)
        {
            _services.Settings.ScanCountDate = today;
            _services.Settings.TodayScanCount = 0;
            _services.SaveSettings();
        }
    }

    /// <summary>
    /// Runs once per received scan. It rolls the date over first, so a scan just after midnight
    /// counts as 1 for the new day and not as one more for the old day. Settings are saved on every
    /// scan.
    /// </summary>
    private void IncrementScanCount()
    {
        EnsureTodayCount();
        _sessionScanCount++;
        _services.Settings.TodayScanCount++;
        _services.Settings.ScanCountDate = DateTime.Now.ToString("yyyy-MM-dd");
        _services.SaveSettings();
        UpdateScanCountDisplay();
    }

    private void UpdateScanCountDisplay()
    {
        TxtScanCount.Text = $"Session: {_sessionScanCount}  |  Today: {_services.Settings.TodayScanCount}";
    }

    /// <summary>
    /// Counts the rows the filter lets through and compares that with the total. For example, 3 of
    /// 10 visible gives "3 of 10 scans", and 1 of 1 gives "1 scan".
    /// </summary>
    private void UpdateHistoryCount()
    {
        var shown = _historyView.Cast<object>().Count();
        var total = _rows.Count;
        TxtHistoryCount.Text = shown == total
            ? $"{total} scan{(total == 1 ? "" : "s")}"
            : $"{shown} of {total} scans";
    }

    /// <summary>
    /// Clears only the on-screen history. The session and daily counts stay as they are.
    /// </summary>
    private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        _rows.Clear();
        UpdateHistoryCount();
    }

    private void ScanList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ScanList.SelectedItem is ScanRow row && !string.IsNullOrEmpty(row.Data))
            CopyToClipboard(row.Data, "Scan copied");
    }

    private void Suffix_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events also fire while the constructor sets the initial radio state. The
        // IsLoaded guard stops those from being saved back as changes.
        if (!IsLoaded)
            return;
        _services.Settings.SuffixEnter = RbSuffixEnter.IsChecked == true;
        // No suffix is stored as both flags false.
        _services.Settings.SuffixTab = RbSuffixTab.IsChecked == true;
        _services.SaveSettings();
    }

    private void UpdateStatus(string text) => TxtStatus.Text = text;

    /// <summary>
    /// Shows the keyboard status message and turns it dark red when the app runs as administrator.
    /// </summary>
    private void RefreshPermissionStatus()
    {
        TxtPermStatus.Text = InputPermissionHelper.GetKeyboardStatusMessage();

        if (InputPermissionHelper.IsRunningAsAdministrator())
        {
            TxtPermStatus.Foreground = System.Windows.Media.Brushes.DarkRed;
        }

        RefreshStatusIndicators();
    }

    /// <summary>
    /// Colours the three status dots. The keyboard dot shows red in admin mode even when output is
    /// enabled, green when it is enabled and not in admin mode, and amber otherwise.
    /// </summary>
    private void RefreshStatusIndicators()
    {
        var serverRunning = _services.Server.IsRunning;
        SetIndicator(
            DotServer,
            LblServer,
            "Server",
            serverRunning ? Green : Red,
            serverRunning ? "Server running" : "Server stopped");

        var phone = _services.Server.ConnectedDevice;
        SetIndicator(
            DotPhone,
            LblPhone,
            "Phone",
            phone != null ? Green : Gray,
            phone != null ? $"Phone: {phone}" : "Phone: waiting");

        var isAdmin = InputPermissionHelper.IsRunningAsAdministrator();
        var keyboardOn = _services.Settings.KeyboardOutputEnabled;
        System.Windows.Media.Brush kbColor;
        string kbTip;
        if (isAdmin)
        {
            kbColor = Red;
            kbTip = "Keyboard: admin mode";
        }
        else if (keyboardOn)
        {
            kbColor = Green;
            kbTip = "Keyboard: ready";
        }
        else
        {
            kbColor = Amber;
            kbTip = "Keyboard: disabled";
        }
        SetIndicator(DotKeyboard, LblKeyboard, "Keyboard", kbColor, kbTip);
    }

    /// <summary>
    /// These brushes are static and shared by every window instance built from this class.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush Green =
        new(System.Windows.Media.Color.FromRgb(46, 125, 50));
    private static readonly System.Windows.Media.SolidColorBrush Amber =
        new(System.Windows.Media.Color.FromRgb(245, 127, 23));
    private static readonly System.Windows.Media.SolidColorBrush Gray =
        new(System.Windows.Media.Color.FromRgb(189, 189, 189));
    private static readonly System.Windows.Media.SolidColorBrush Red =
        new(System.Windows.Media.Color.FromRgb(198, 40, 40));

    private static void SetIndicator(
        System.Windows.Shapes.Ellipse dot,
        System.Windows.Controls.TextBlock label,
        string shortName,
        System.Windows.Media.Brush color,
        string tooltip)
    {
        dot.Fill = color;
        label.Text = shortName;
        label.ToolTip = tooltip;
        dot.ToolTip = tooltip;
    }

    /// <summary>
    /// Issues a new token and redraws the QR code and the labels from it.
    /// </summary>
    private void BtnNewToken_Click(object sender, RoutedEventArgs e)
    {
        _services.Server.RegenerateToken();
        RefreshPairing();
    }

    private void BtnCopyIp_Click(object sender, RoutedEventArgs e) =>
        CopyToClipboard(_pairingHost, "IP copied");

    private void BtnCopyPort_Click(object sender, RoutedEventArgs e) =>
        CopyToClipboard(_pairingPort.ToString(), "Port copied");

    private void BtnCopyCode_Click(object sender, RoutedEventArgs e) =>
        CopyToClipboard(_pairingToken, "Pairing code copied");

    private void BtnCopyLastScan_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_lastScanData))
            CopyToClipboard(_lastScanData, "Last scan copied");
    }

    /// <summary>
    /// Clipboard.SetText can throw, for example while another application holds the clipboard. In
    /// that case the error text replaces the feedback and no timer clears it.
    /// </summary>
    private void CopyToClipboard(string text, string feedback)
    {
        try
        {
            Clipboard.SetText(text);
            ShowCopyFeedback(feedback);
        }
        catch (Exception ex)
        {
            TxtCopyFeedback.Text = $"Copy failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Shows the message for two seconds. Copying at 0 s and again at 1.5 s clears the text at 3.5
    /// s, because the first timer is stopped and does not clear it early.
    /// </summary>
    private void ShowCopyFeedback(string message)
    {
        TxtCopyFeedback.Text = message;
        _copyFeedbackTimer?.Stop();
        _copyFeedbackTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _copyFeedbackTimer.Tick += (_, _) =>
        {
            TxtCopyFeedback.Text = "";
            _copyFeedbackTimer.Stop();
        };
        _copyFeedbackTimer.Start();
    }

    private void BtnTestKeys_Click(object sender, RoutedEventArgs e)
    {
        TxtPermStatus.Text = "Click in Notepad/Excel within 3 seconds…";
        Hide();
        // Queuing at Background priority lets the hide take effect before the three-second wait.
        // The wait runs on the dispatcher thread while the user focuses the target app. The test
        // then types using the current settings, and the window is shown again with the result.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            System.Threading.Thread.Sleep(3000);
            var result = _services.Keyboard.RunTest(_services.Settings);
            Show();
            TxtPermStatus.Text = result.Success
                ? "Test OK — 12345 should appear in the focused app."
                : $"Test failed: {result.Message}";
            RefreshStatusIndicators();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void BtnWinSettings_Click(object sender, RoutedEventArgs e)
    {
        var msg = InputPermissionHelper.IsRunningAsAdministrator()
            ? "You are running as Administrator. Close the app and start it normally (not Run as administrator)."
            : "Keyboard wedge types into whichever app has focus.\n\n" +
              "• Click in Notepad/Excel before scanning\n" +
              "• Do NOT run this app as Administrator\n" +
              "• Keep this window minimized while scanning";
        MessageBox.Show(msg, "Keyboard permissions", MessageBoxButton.OK, MessageBoxImage.Information);
        RefreshPermissionStatus();
    }

    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        // Uses the same IsLoaded guard as Suffix_Changed, so the initial check-box values are not
        // saved back.
        if (!IsLoaded)
            return;

        _services.Settings.BeepOnScan = ChkBeep.IsChecked == true;
        _services.Settings.KeyboardOutputEnabled = ChkKeyboard.IsChecked == true;
        _services.Settings.StartMinimized = ChkStartMinimized.IsChecked == true;
        _services.SaveSettings();
        RefreshStatusIndicators();
    }

    /// <summary>
    /// Runs on the UI thread from the connect and disconnect handlers. Null means the phone has
    /// disconnected.
    /// </summary>
    private void UpdatePhoneStatus(string? device)
    {
        RefreshStatusIndicators();
        UpdateStatus(device != null ? $"Connected: {device}" : "Waiting for phone…");
    }

    /// <summary>
    /// An immutable copy of a log entry for the list. The time is formatted as 24-hour HH:mm:ss.
    /// </summary>
    private sealed class ScanRow
    {
        public string TimeText { get; }
        public string Data { get; }
        public string Symbology { get; }
        public string Device { get; }

        public ScanRow(ScanLogEntry e)
        {
            TimeText = e.Time.ToString("HH:mm:ss");
            Data = e.Data;
            Symbology = e.Symbology;
            Device = e.Device;
        }
    }
}
