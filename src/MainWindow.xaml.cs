/*
 * Runs the main window of a print server that takes photos from clients on the local network and
 * from a cloud service, sends them into one shared print queue, and shows buffer status, settings,
 * finance totals and cloud state. The constructor builds every service from the saved settings,
 * fills the controls, then hooks auto-save; once the window has loaded, the cloud client starts
 * and the server may start on its own. Photos from either source go through
 * ProcessIncomingImageAsync, which copies the current settings onto the queue manager before
 * handing it the bytes. Service events that may arrive on other threads are moved onto the UI
 * dispatcher before they touch controls, and Log writes each line both to a dated file and to the
 * on-screen console. Settings are saved as fields lose focus, and any change of printers is pushed
 * to the cloud client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lornenix.Services;

namespace lornenix
{
    public partial class MainWindow : Window
    {
        #region Fields
        
        /// <summary>
        /// Every service field is assigned once during construction, in InitializeServices and
        /// InitializeCloud, and is never reset afterwards, which is why later code dereferences
        /// these fields with the null-forgiving operator.
        /// </summary>
        private PrintServerService? _printServer;
        private BonjourService? _bonjourService;
        private PrintingService? _printingService;
        private ImageCompositor? _compositor;
        private PrintQueueManager? _queueManager;
        private SettingsManager? _settingsManager;
        /// <summary>
        /// This is the one live settings object. UI handlers write into it, SettingsManager saves
        /// it, UpdateGridBufferDisplay derives the grid layout fields in it, and the queue manager
        /// receives its values again for each incoming photo.
        /// </summary>
        private AppSettings? _settings;
        private FinanceManager? _financeManager;
        private PowerManagementService? _powerManager;
        private CloudPrintClient? _cloud;

        // Set when the laptop lid-close setting was offered to the operator,
        // so the question is asked once per app run only.
        private bool _lidClosePromptShown = false;
        
        /// <summary>
        /// Colours for the buffer slot circles and the status dots. They are stored as colours, and
        /// a new SolidColorBrush is built from them on each update.
        /// </summary>
        private static readonly Color SlotEmpty        = Color.FromRgb(244, 238, 232);  // paper-tint
        private static readonly Color SlotFilled       = Color.FromRgb(164, 120, 100);  // clay
        private static readonly Color SlotBorderEmpty  = Color.FromRgb(232, 223, 215);  // hairline
        private static readonly Color SlotBorderFilled = Color.FromRgb(140,  98,  82);  // clay-dark
        private static readonly Color StatusOnline     = Color.FromRgb(125, 143, 105);  // sage
        private static readonly Color StatusOffline    = Color.FromRgb(179,  64,  47);  // terracotta
        private static readonly Color StatusWaiting    = Color.FromRgb(193, 102,  63);  // terracotta-light
        private static readonly Color SlotNumberIdle   = Color.FromRgb(162, 147, 139);  // ink-muted
        private const int DEFAULT_PORT = 8080;

        // Shared file logger so events that arrive before the window is constructed
        // (service init, settings load) still reach the log file.
        private static readonly object _logFileLock = new();
        /// <summary>
        /// Because the field is static readonly, the path is computed once when the class is first
        /// used. The date in the file name is therefore the start date, and a session that runs
        /// past midnight keeps appending to that same file.
        /// </summary>
        private static readonly string _logFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxleraPrintServer", "logs", $"app-{DateTime.Now:yyyy-MM-dd}.log");

        // Settings auto-save status indicator in the Settings drawer.
        private System.Windows.Threading.DispatcherTimer? _saveStatusTimer;
        /// <summary>
        /// Captured from the status text the first time a save is shown, before it turns green, so
        /// the timer can restore the original colour afterwards.
        /// </summary>
        private Brush? _saveStatusIdleBrush;
        private const string SaveStatusIdleText = "Changes save automatically";

        // Elvito Web bits that need remembering between refreshes.
        private string _cloudQueuesSent = "";      // last printer setup shown to the cloud
        private bool _cloudWasOnline;              // used only to decide what goes in the activity feed
        private bool _cloudLimitFieldsReady;       // load the limit fields once, not on every refresh

        #endregion

        #region Constructor
        
        public MainWindow()
        {
            // Must run first so that every named control exists before the services and UI code
            // below touch them.
            InitializeComponent();
            // Services come before InitializeUI because InitializeUI reads _settings and the
            // printing service. The auto-save handlers are attached last, after the fields hold
            // the loaded values.
            InitializeServices();
            InitializeUI();
            HookSettingsAutoSave();
            // Cloud start and server auto-start wait until the window is actually loaded and
            // shown.
            Loaded += MainWindow_Loaded;
        }
        
        #endregion

        #region Settings Auto-Save

        // ---- Settings auto-save ----

        /// <summary>
        /// Every change inside the Settings drawer saves the moment the field
        /// loses focus, and Enter moves to the next field. The handlers sit on
        /// the overlay so every field inside it is covered.
        /// </summary>
        private void HookSettingsAutoSave()
        {
            // LostFocus and KeyDown are routed events that bubble up from each field, so one
            // registration on the overlay covers every text box inside it.
            settingsOverlay.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(SettingsField_LostFocus));
            settingsOverlay.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(SettingsField_KeyDown));
        }

        /// <summary>Enter moves focus to the next field.</summary>
        private void SettingsField_KeyDown(object sender, KeyEventArgs e)
        {
            // Multi-line boxes (AcceptsReturn) keep Enter for new lines; only single-line boxes
            // turn it into a move to the next field. Moving focus raises LostFocus on the box, and
            // that event saves it.
            if (e.Key == Key.Enter && e.OriginalSource is TextBox box && !box.AcceptsReturn)
            {
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                // Marked handled so the Enter key goes no further up the tree.
                e.Handled = true;
            }
        }

        /// <summary>Saves the margins together with the unit they are showing.</summary>
        private void SettingsField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Before the window has loaded, focus changes are ignored, so filling the fields from
            // settings does not write a half-built state back. Only text boxes count here, because
            // combo boxes save through their own SelectionChanged handlers.
            if (!IsLoaded || e.OriginalSource is not TextBox box) return;

            // Keep a margin field shown in the chosen unit.
            if (box.Name.Contains("Margin", StringComparison.Ordinal))
            {
                // The typed text is parsed to pixels in the chosen unit and formatted back, so the
                // box always shows the unit's standard form of what was typed. The text is
                // reassigned only when it differs. A field counts as a margin when its name
                // contains "Margin", compared case-sensitively.
                string unit = GetSelectedMarginUnit();
                string formatted = UnitConverter.FormatFromPixels(UnitConverter.ParseToPixels(box.Text, unit), unit);
                if (box.Text != formatted) box.Text = formatted;
            }

            // Every setting is saved, not only this field, so all edits go through the same full
            // save path.
            SaveSettingsFromUI();
            ShowSettingsSaved();
        }

        /// <summary>
        /// Shows a green, time-stamped confirmation. A single 3-second timer, created on first use,
        /// then puts back the idle text and colour. Because each call stops and restarts the timer,
        /// a burst of saves keeps the confirmation visible until 3 seconds after the last one.
        /// </summary>
        private void ShowSettingsSaved()
        {
            // If the status text is not available, nothing happens and no timer is created.
            if (txtSettingsSaveStatus == null) return;
            _saveStatusIdleBrush ??= txtSettingsSaveStatus.Foreground;

            txtSettingsSaveStatus.Text = $"✓ Saved {DateTime.Now:HH:mm:ss}";
            txtSettingsSaveStatus.Foreground = ProfitPositiveBrush;

            if (_saveStatusTimer == null)
            {
                _saveStatusTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                _saveStatusTimer.Tick += (_, _) =>
                {
                    _saveStatusTimer.Stop();
                    txtSettingsSaveStatus.Text = SaveStatusIdleText;
                    txtSettingsSaveStatus.Foreground = _saveStatusIdleBrush;
                };
            }
            // Stop before Start resets the running interval; otherwise an earlier tick could clear
            // a newer confirmation too early.
            _saveStatusTimer.Stop();
            _saveStatusTimer.Start();
        }

        private void BtnSettingsHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpWindow.ShowGuide(this);
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The cloud page is drawn from the client's state before Start, so the pill and page
            // show something straight away.
            RefreshCloudUI();
            _cloud!.Start();

            // Auto-start server if enabled
            if (_settings!.AutoStartServer)
            {
                Log("[AUTO-START] Starting server automatically...");
                try
                {
                    await StartServerAsync();
                }
                catch (Exception ex)
                {
                    Log($"[AUTO-START] Failed: {ex.Message}");
                    MessageBox.Show($"Auto-start failed: {ex.Message}\n\nClick 'Start Server' to try manually.",
                        "Server Auto-Start Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        
        #endregion

        #region Initialization
        
        /// <summary>
        /// Settings load first because the server port and the service name feed both the server
        /// and the advertisement constructors. The queue manager is built on the compositor and the
        /// printing service, and its events are hooked here. The print server gets
        /// OnImageReceivedAsync as its callback for each received photo. The cloud client is built
        /// last because InitializeCloud reads the loaded printer settings.
        /// </summary>
        private void InitializeServices()
        {
            _settingsManager = new SettingsManager(Log);
            _settings = _settingsManager.Load();

            _financeManager = new FinanceManager(Log);
            _powerManager = new PowerManagementService(Log);
            _printingService = new PrintingService(Log);
            _compositor = new ImageCompositor(Log);
            _queueManager = new PrintQueueManager(Log, _compositor, _printingService);
            // Buffer and print-completion events drive the status cards and finance totals;
            // OnClosing removes these subscriptions.
            _queueManager.BufferStatusChanged += OnBufferStatusChanged;
            _queueManager.PrintCompleted += OnPrintCompleted;
            _financeManager.Changed += OnFinanceChanged;

            _printServer = new PrintServerService(
                _settings.ServerPort,
                Log,
                OnImageReceivedAsync);

            _printServer.ClientConnected += OnClientConnected;
            _printServer.ClientDisconnected += OnClientDisconnected;

            // Uses the same port as the server, so clients that find the advertised service reach
            // the listening socket.
            _bonjourService = new BonjourService(_settings.ServiceName, _settings.ServerPort, Log);

            InitializeCloud();
        }

        private void InitializeUI()
        {
            // This is a first guess at the address. When the advertisement starts or refreshes,
            // the shown address is replaced by the one it actually announces.
            txtIpAddress.Text = GetLocalIPAddress();
            txtPort.Text = _settings!.ServerPort.ToString();
            
            // Printer lists are filled before LoadSettingsToUI so that the saved printer names can
            // be selected from them.
            RefreshPrinterList();
            LoadSettingsToUI();
            LoadFinanceSettingsToUI();
            RefreshFinanceUI();

            Log("Ready to connect...");
        }
        
        /// <summary>
        /// Copies the saved settings into the controls. It runs from the constructor, before the
        /// window is loaded, so selection changes raised here are ignored by the handlers' IsLoaded
        /// checks and cause no save.
        /// </summary>
        private void LoadSettingsToUI()
        {
            txtLogicId1.Text = _settings!.LogicId1;
            txtLogicId2.Text = _settings.LogicId2;
            txtLogicId3.Text = _settings.LogicId3;

            // Shown with no decimal places.
            txtExposureCompensation.Text = _settings.ExposureCompensationPercent.ToString("F0");

            // Select printers
            if (!string.IsNullOrEmpty(_settings.Printer1))
            {
                cmbPrinter1.SelectedItem = _settings.Printer1;
            }
            if (!string.IsNullOrEmpty(_settings.Printer2))
            {
                cmbPrinter2.SelectedItem = _settings.Printer2;
            }
            if (!string.IsNullOrEmpty(_settings.Printer3))
            {
                cmbPrinter3.SelectedItem = _settings.Printer3;
            }
            if (!string.IsNullOrEmpty(_settings.Printer4))
            {
                cmbPrinter4.SelectedItem = _settings.Printer4;
            }
            
            // Grid paper size
            cmbGridPaperSize.SelectedItem = _settings.GridPaperSize == "6x4" 
                ? cmbGridPaperSize.Items[0] 
                : cmbGridPaperSize.Items[1]; // Default to 6x8
            
            // Strip/Grid timeout
            txtStripTimeout.Text = _settings.StripBufferTimeout.ToString();
            txtGridTimeout.Text = _settings.GridBufferTimeout.ToString();
            
            // Margin unit dropdown
            foreach (ComboBoxItem item in cmbMarginUnit.Items)
            {
                // Tags are matched without regard to case. If none matches, the current selection
                // stays, and GetSelectedMarginUnit falls back to "mm" only when nothing is
                // selected.
                if (string.Equals(item.Tag?.ToString(), _settings.MarginUnit, StringComparison.OrdinalIgnoreCase))
                {
                    cmbMarginUnit.SelectedItem = item;
                    break;
                }
            }
            
            // Margins are stored in pixels and shown in the selected unit, so this must run after
            // the unit has been chosen.
            RefreshMarginDisplays();
            
            // Initialize grid display based on paper size
            UpdateGridBufferDisplay();
        }
        
        /// <summary>
        /// Derives the grid layout from the selected paper size and writes it into _settings, so
        /// the layout fields always follow the combo and are never edited directly. 6×4 gives 2
        /// columns × 1 row = 2 photos per print, and 6×8 gives 2 × 2 = 4. The method also resizes
        /// the progress bar and the slot layout to match.
        /// </summary>
        private void UpdateGridBufferDisplay()
        {
            var paperSize = GetSelectedGridPaperSize();
            var is6x4 = paperSize == "6x4";
            var bufferSize = is6x4 ? 2 : 4;

            _settings!.GridBufferSize = bufferSize;
            _settings.GridColumns = 2;
            _settings.GridRows = is6x4 ? 1 : 2;
            _settings.GridPaperSize = paperSize;

            // Show the selected size and how many photos go on one print
            txtGridPaperSizeLabel.Text = is6x4 ? "6×4" : "6×8";
            txtGridPhotosLabel.Text = is6x4 ? "2 photos per print" : "4 photos per print";
            progressGrid.Maximum = bufferSize;
            // The buffered count comes from the queue manager, or 0 if there is none.
            txtGridBufferStatus.Text = $"{_queueManager?.GetBufferStatus().gridCount ?? 0} of {bufferSize}";

            UpdateGridSlotVisibility(is6x4);
        }
        
        /// <summary>
        /// For a 6x4 grid the third and fourth slot are taken out of the layout
        /// entirely instead of being squeezed into the space the photos leave over.
        /// </summary>
        private void UpdateGridSlotVisibility(bool is6x4)
        {
            gridSlot3.Visibility = is6x4 ? Visibility.Collapsed : Visibility.Visible;
            gridSlot4.Visibility = is6x4 ? Visibility.Collapsed : Visibility.Visible;

            // Guards against a layout with fewer than two rows. Row 1 holds slots 3 and 4; a zero
            // height gives all the space to row 0, and a star height restores the even split.
            if (gridSlotsContainer.RowDefinitions.Count >= 2)
            {
                gridSlotsContainer.RowDefinitions[1].Height = is6x4
                    ? new GridLength(0)
                    : new GridLength(1, GridUnitType.Star);
            }
        }
        
        /// <summary>
        /// Falls back to "6x8" when nothing is selected or the selected item has no Tag.
        /// </summary>
        private string GetSelectedGridPaperSize()
        {
            if (cmbGridPaperSize.SelectedItem is ComboBoxItem item)
            {
                return item.Tag?.ToString() ?? "6x8";
            }
            return "6x8";
        }
        
        /// <summary>
        /// Reads every field into _settings, writes the settings file, then saves the finance
        /// settings and tells the cloud client if the printers changed. For exposure and the
        /// timeouts, an unparseable entry keeps the previous value; margins are rewritten on every
        /// call.
        /// </summary>
        private void SaveSettingsFromUI()
        {
            _settings!.LogicId1 = txtLogicId1.Text;
            _settings.LogicId2 = txtLogicId2.Text;
            _settings.LogicId3 = txtLogicId3.Text;
            
            // SelectedItem?.ToString() stores null when a combo has no selection, and
            // BuildCloudQueues then leaves that printer's logic IDs out.
            _settings.Printer1 = cmbPrinter1.SelectedItem?.ToString();
            _settings.Printer2 = cmbPrinter2.SelectedItem?.ToString();
            _settings.Printer3 = cmbPrinter3.SelectedItem?.ToString();
            _settings.Printer4 = cmbPrinter4.SelectedItem?.ToString();

            if (double.TryParse(txtExposureCompensation.Text, out var exposure))
            {
                // Limited to 25–300 percent: typing 400 stores 300, and typing 10 stores 25.
                _settings.ExposureCompensationPercent = Math.Clamp(exposure, 25, 300);
            }

            // Grid paper size and buffer
            _settings.GridPaperSize = GetSelectedGridPaperSize();
            // Recomputes the buffer size, rows and columns from the paper size stored just above.
            UpdateGridBufferDisplay();
            
            // Strip/Grid timeout
            if (int.TryParse(txtStripTimeout.Text, out var stripTimeout))
            {
                // Negative values become 0, so -5 is stored as 0.
                _settings.StripBufferTimeout = Math.Max(0, stripTimeout);
            }
            if (int.TryParse(txtGridTimeout.Text, out var gridTimeout))
            {
                _settings.GridBufferTimeout = Math.Max(0, gridTimeout);
            }

            // Elvito Web daily limits
            if (_cloudLimitFieldsReady)
            {
                // The cloud limits live in the cloud client, not in _settings. InitializeCloud
                // fills these boxes and sets the flag only afterwards, so nothing is pushed to the
                // client before the boxes hold its values.
                if (int.TryParse(txtCloudDailyMb.Text, out var mb)) _cloud!.DailyLimitMb = mb;
                if (int.TryParse(txtCloudMaxPhotoMb.Text, out var photoMb)) _cloud!.MaxPhotoMb = photoMb;
            }
            
            // Margins - save values with their current unit
            var unit = GetSelectedMarginUnit();
            _settings.MarginUnit = unit;
            _settings.StripMargins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtStripMarginTop.Text, unit),
                Bottom = UnitConverter.ParseToPixels(txtStripMarginBottom.Text, unit),
                Left = UnitConverter.ParseToPixels(txtStripMarginLeft.Text, unit),
                Right = UnitConverter.ParseToPixels(txtStripMarginRight.Text, unit)
            };
            _settings.GridMargins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtGridMarginTop.Text, unit),
                Bottom = UnitConverter.ParseToPixels(txtGridMarginBottom.Text, unit),
                Left = UnitConverter.ParseToPixels(txtGridMarginLeft.Text, unit),
                Right = UnitConverter.ParseToPixels(txtGridMarginRight.Text, unit)
            };
            _settings.StandardMargins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtStandardMarginTop.Text, unit),
                Bottom = UnitConverter.ParseToPixels(txtStandardMarginBottom.Text, unit),
                Left = UnitConverter.ParseToPixels(txtStandardMarginLeft.Text, unit),
                Right = UnitConverter.ParseToPixels(txtStandardMarginRight.Text, unit)
            };
            _settings.Id68Margins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtId68MarginTop.Text, unit),
                Bottom = UnitConverter.ParseToPixels(txtId68MarginBottom.Text, unit),
                Left = UnitConverter.ParseToPixels(txtId68MarginLeft.Text, unit),
                Right = UnitConverter.ParseToPixels(txtId68MarginRight.Text, unit)
            };
            
            // Writes the settings file on every call, which happens on each field focus loss,
            // printer change and printer configuration.
            _settingsManager!.Save(_settings);
            SaveFinanceSettingsFromUI();

            // Runs after the save, so the signature compares the printer names just stored.
            NotifyCloudIfPrintersChanged();
        }

        /// <summary>
        /// A printer change is saved at once, and the ticket status lines are redrawn because the
        /// ticket check depends on which printer is selected.
        /// </summary>
        private void CmbPrinter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                SaveSettingsFromUI();
                UpdatePrinterConfigStatus();
                ShowSettingsSaved();
            }
        }

        /// <summary>
        /// The display runs first so _settings gets the new buffer size. The full save then calls
        /// UpdateGridBufferDisplay again with the same values. The log line then reads, for
        /// example, "6x4 (2 cells)".
        /// </summary>
        private void CmbGridPaperSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                // Update buffer display immediately
                UpdateGridBufferDisplay();
                SaveSettingsFromUI();
                UpdatePrinterConfigStatus();
                ShowSettingsSaved();
                Log($"[SETTINGS] Grid paper size changed to {_settings!.GridPaperSize} ({_settings.GridBufferSize} cells)");
            }
        }
        
        private string GetSelectedMarginUnit()
        {
            // The unit comes from the selected item's string Tag. A null combo (early in
            // construction), no selection, or an empty tag all give "mm".
            if (cmbMarginUnit?.SelectedItem is ComboBoxItem item && item.Tag is string unit && !string.IsNullOrEmpty(unit))
            {
                return unit;
            }
            return "mm";
        }
        
        /// <summary>
        /// When this fires, the boxes still hold numbers in the previous unit. They are read back
        /// with the unit stored in _settings, converted to pixels, and only then is the new unit
        /// recorded and the boxes redrawn. For example, a box showing 5 while mm is stored is saved
        /// as 5 mm in pixels and redisplayed as the same length in the new unit. Reading it with
        /// the new unit would instead turn it into 5 of that unit.
        /// </summary>
        private void CmbMarginUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            
            // First convert current displayed values back to pixels using OLD unit
            var oldUnit = _settings!.MarginUnit ?? "mm";
            // The combo already shows the new choice, so this is the unit being switched to.
            var newUnit = GetSelectedMarginUnit();
            
            // Save current margins in pixels first (with old unit)
            _settings.StripMargins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtStripMarginTop.Text, oldUnit),
                Bottom = UnitConverter.ParseToPixels(txtStripMarginBottom.Text, oldUnit),
                Left = UnitConverter.ParseToPixels(txtStripMarginLeft.Text, oldUnit),
                Right = UnitConverter.ParseToPixels(txtStripMarginRight.Text, oldUnit)
            };
            _settings.GridMargins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtGridMarginTop.Text, oldUnit),
                Bottom = UnitConverter.ParseToPixels(txtGridMarginBottom.Text, oldUnit),
                Left = UnitConverter.ParseToPixels(txtGridMarginLeft.Text, oldUnit),
                Right = UnitConverter.ParseToPixels(txtGridMarginRight.Text, oldUnit)
            };
            _settings.StandardMargins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtStandardMarginTop.Text, oldUnit),
                Bottom = UnitConverter.ParseToPixels(txtStandardMarginBottom.Text, oldUnit),
                Left = UnitConverter.ParseToPixels(txtStandardMarginLeft.Text, oldUnit),
                Right = UnitConverter.ParseToPixels(txtStandardMarginRight.Text, oldUnit)
            };
            _settings.Id68Margins = new MarginSettings
            {
                Top = UnitConverter.ParseToPixels(txtId68MarginTop.Text, oldUnit),
                Bottom = UnitConverter.ParseToPixels(txtId68MarginBottom.Text, oldUnit),
                Left = UnitConverter.ParseToPixels(txtId68MarginLeft.Text, oldUnit),
                Right = UnitConverter.ParseToPixels(txtId68MarginRight.Text, oldUnit)
            };
            
            // Now update the unit and refresh displays
            _settings.MarginUnit = newUnit;
            // The redraw uses GetSelectedMarginUnit, which now agrees with _settings.MarginUnit.
            RefreshMarginDisplays();
            // Saves directly instead of through SaveSettingsFromUI, so no other field is reread.
            _settingsManager!.Save(_settings);
        }
        
        /// <summary>
        /// Formats the stored pixel margins in the unit currently selected in the combo, which is
        /// not necessarily the one stored in _settings.
        /// </summary>
        private void RefreshMarginDisplays()
        {
            var unit = GetSelectedMarginUnit();
            
            // Strip margins
            txtStripMarginTop.Text = UnitConverter.FormatFromPixels(_settings!.StripMargins.Top, unit);
            txtStripMarginBottom.Text = UnitConverter.FormatFromPixels(_settings.StripMargins.Bottom, unit);
            txtStripMarginLeft.Text = UnitConverter.FormatFromPixels(_settings.StripMargins.Left, unit);
            txtStripMarginRight.Text = UnitConverter.FormatFromPixels(_settings.StripMargins.Right, unit);
            
            // Grid margins
            txtGridMarginTop.Text = UnitConverter.FormatFromPixels(_settings.GridMargins.Top, unit);
            txtGridMarginBottom.Text = UnitConverter.FormatFromPixels(_settings.GridMargins.Bottom, unit);
            txtGridMarginLeft.Text = UnitConverter.FormatFromPixels(_settings.GridMargins.Left, unit);
            txtGridMarginRight.Text = UnitConverter.FormatFromPixels(_settings.GridMargins.Right, unit);
            
            // Standard margins
            txtStandardMarginTop.Text = UnitConverter.FormatFromPixels(_settings.StandardMargins.Top, unit);
            txtStandardMarginBottom.Text = UnitConverter.FormatFromPixels(_settings.StandardMargins.Bottom, unit);
            txtStandardMarginLeft.Text = UnitConverter.FormatFromPixels(_settings.StandardMargins.Left, unit);
            txtStandardMarginRight.Text = UnitConverter.FormatFromPixels(_settings.StandardMargins.Right, unit);
            
            // ID 68 margins
            txtId68MarginTop.Text = UnitConverter.FormatFromPixels(_settings.Id68Margins.Top, unit);
            txtId68MarginBottom.Text = UnitConverter.FormatFromPixels(_settings.Id68Margins.Bottom, unit);
            txtId68MarginLeft.Text = UnitConverter.FormatFromPixels(_settings.Id68Margins.Left, unit);
            txtId68MarginRight.Text = UnitConverter.FormatFromPixels(_settings.Id68Margins.Right, unit);
        }
        
        #endregion

        #region Image Processing
        
        /// <summary>
        /// This is the callback given to the print server. It runs the shared path with fromCloud
        /// false and returns it as a plain Task, so the server never sees the status string.
        /// </summary>
        private Task OnImageReceivedAsync(string logicId, byte[] imageData)
        {
            return ProcessIncomingImageAsync(logicId, imageData, false);
        }

        /// <summary>
        /// Hands an image to the print queue. The iPad and Elvito Web go through the same
        /// door here, so every photo lands in the counter, the activity feed and the log the
        /// same way and prints on the printer connected to this computer.
        /// </summary>
        /// <returns>A status string, used only by the Elvito Web side for the upload reply.</returns>
        private async Task<string> ProcessIncomingImageAsync(string logicId, byte[] imageData, bool fromCloud)
        {
            // Update queue manager settings
            _queueManager!.StripLogicId = _settings!.LogicId1;
            // All queue settings are copied onto the queue manager for every photo, so edits in
            // the Settings drawer apply to the next photo without restarting the server.
            _queueManager.GridLogicId = _settings.LogicId2;
            _queueManager.StandardLogicId = _settings.LogicId3;
            _queueManager.StripPrinter = _settings.Printer1;
            _queueManager.GridPrinter = _settings.Printer2;
            _queueManager.StandardPrinter = _settings.Printer3;
            _queueManager.Id68Printer = _settings.Printer4;
            _queueManager.Id68Margins = _settings.Id68Margins;
            _queueManager.GridPaperSize = _settings.GridPaperSize;
            _queueManager.GridBufferSize = _settings.GridBufferSize;
            _queueManager.GridColumns = _settings.GridColumns;
            _queueManager.GridRows = _settings.GridRows;
            // Whether strips print on native 2x6 media is read from the saved "strip_2x6" ticket
            // for each photo, so reconfiguring the strip printer takes effect at once.
            _queueManager.StripNative2x6 = _printingService!.SavedTicketUses2x6Media("strip_2x6");
            _queueManager.StripBufferTimeout = _settings.StripBufferTimeout;
            _queueManager.GridBufferTimeout = _settings.GridBufferTimeout;
            _queueManager.StripMargins = _settings.StripMargins;
            _queueManager.GridMargins = _settings.GridMargins;
            _queueManager.StandardMargins = _settings.StandardMargins;
            _queueManager.ExposureCompensationPercent = _settings.ExposureCompensationPercent;

            // Describe the photo before it is split between the strip and the grid queue, so a
            // 4x4 ID and a 6x8 ID are not both reported as "photo strip".
            string receivedLabel = PrintQueueManager.ClassifyLogicId(logicId, _settings.LogicId1, _settings.LogicId2) switch
            {
                PrintQueueManager.LogicRoute.Photo4x4 => "🪪 Photo 4×4",
                PrintQueueManager.LogicRoute.Photo6x8 => "🖼 Photo 6×8",
                PrintQueueManager.LogicRoute.Strip => "📸 Photo Strip",
                PrintQueueManager.LogicRoute.Grid => "🖼 Photo Grid",
                _ => "🖨 Standard Print"
            };
            // Added before queueing, so the "received" entry appears even if printing fails later.
            // fromCloud changes only the wording.
            AddActivityEntry(fromCloud ? $"{receivedLabel} received from Elvito Web" : $"{receivedLabel} received");

            // Awaited, so an exception from the queue manager reaches this method's caller.
            return await _queueManager.ProcessImageAsync(logicId, imageData);
        }
        
        #endregion

        #region Event Handlers
        
        /// <summary>
        /// Connection events come from the server and may arrive off the UI thread, so the updates
        /// are marshalled with Dispatcher.Invoke, which blocks the server's thread until they
        /// finish.
        /// </summary>
        private void OnClientConnected(string message)
        {
            Dispatcher.Invoke(() =>
            {
                AddActivityEntry($"📱 {message}");
                txtStatus.Text = "iPad Connected";
                statusDot.Fill = new SolidColorBrush(StatusOnline);
            });
        }
        
        private void OnClientDisconnected(string message)
        {
            Dispatcher.Invoke(() =>
            {
                AddActivityEntry($"📵 {message}");
                // If no clients are left, clear iPad-connected state
                if (_printServer != null && _printServer.IsRunning && _printServer.ConnectedClientCount == 0)
                {
                    txtStatus.Text = "Online — waiting for iPad";
                    statusDot.Fill = new SolidColorBrush(StatusWaiting);
                }
            });
        }
        
        /// <summary>
        /// Builds a card row on the UI thread and inserts it at the top of the feed. Invoke runs
        /// inline when already on the UI thread, so calls from inside other dispatcher callbacks
        /// work.
        /// </summary>
        private void AddActivityEntry(string message)
        {
            Dispatcher.Invoke(() =>
            {
                // Remove placeholder if present
                if (activityFeed.Children.Count == 1 && 
                    activityFeed.Children[0] is TextBlock tb && 
                    tb.Text == "Waiting for photos...")
                {
                    activityFeed.Children.Clear();
                }
                
                var timestampText = DateTime.Now.ToString("HH:mm:ss");
                
                // Card-style row: message on the left, time right-aligned.
                var border = new System.Windows.Controls.Border
                {
                    Background = FinanceRowFill,
                    CornerRadius = new System.Windows.CornerRadius(8),
                    Padding = new System.Windows.Thickness(11, 7, 11, 7),
                    Margin = new System.Windows.Thickness(0, 0, 0, 6)
                };
                
                var grid = new System.Windows.Controls.Grid();
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
                
                var messageText = new TextBlock
                {
                    Text = message,
                    FontSize = 12.5,
                    Foreground = FinanceTextPrimary,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(messageText, 0);
                
                var timestamp = new TextBlock
                {
                    Text = timestampText,
                    FontSize = 11,
                    Foreground = FinanceTextMuted,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(timestamp, 1);
                
                grid.Children.Add(messageText);
                grid.Children.Add(timestamp);
                border.Child = grid;
                
                // Newest entries go first. With the cap of 50, the 51st insert removes the oldest
                // entry at the bottom.
                activityFeed.Children.Insert(0, border);
                
                // Limit entries
                const int maxEntries = 50;
                while (activityFeed.Children.Count > maxEntries)
                {
                    activityFeed.Children.RemoveAt(activityFeed.Children.Count - 1);
                }
                
                // Scroll to top
                activityScroller.ScrollToHome();
            });
        }
        
        /// <summary>
        /// Connecting a UDP socket sends no packet; it only makes the OS choose the outgoing route,
        /// so LocalEndPoint reports the IPv4 address of the interface that reaches outside. Without
        /// a route or network, the exception path returns the loopback address.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    socket.Connect("8.8.8.8", 65530);
                    var endPoint = socket.LocalEndPoint as IPEndPoint;
                    return endPoint?.Address.ToString() ?? "127.0.0.1";
                }
            }
            catch
            {
                return "127.0.0.1";
            }
        }
        
        /// <summary>
        /// The four printer combos share one list. An enumeration error is logged and leaves the
        /// combos as they were.
        /// </summary>
        private void RefreshPrinterList()
        {
            try
            {
                var printers = _printingService!.GetAvailablePrinters();
                cmbPrinter1.ItemsSource = printers;
                cmbPrinter2.ItemsSource = printers;
                cmbPrinter3.ItemsSource = printers;
                cmbPrinter4.ItemsSource = printers;
                
                // Only combos without a selection get the first printer. With an empty list,
                // nothing is preselected.
                if (printers.Count > 0)
                {
                    if (cmbPrinter1.SelectedItem == null) cmbPrinter1.SelectedIndex = 0;
                    if (cmbPrinter2.SelectedItem == null) cmbPrinter2.SelectedIndex = 0;
                    if (cmbPrinter3.SelectedItem == null) cmbPrinter3.SelectedIndex = 0;
                    if (cmbPrinter4.SelectedItem == null) cmbPrinter4.SelectedIndex = 0;
                }
                
                Log($"[INFO] Found {printers.Count} printer(s).");
            }
            catch (Exception ex)
            {
                Log($"[ERROR] Failed to enumerate printers: {ex.Message}");
            }
        }
        
        #endregion

        #region Server Control
        
        /// <summary>
        /// The server starts first and the status switches to "waiting". The advertisement follows
        /// only when AutoStartBonjour is set. Sleep prevention and the lid check run only after a
        /// successful start, because an exception jumps straight to the error dialog.
        /// </summary>
        private async Task StartServerAsync()
        {
            try
            {
                if (_printServer != null)
                {
                    await _printServer.StartAsync();
                    UpdateServerStatus(true);
                    
                    // Start Bonjour if enabled - MUST await to ensure advertisement is active before iPad browses
                    if (_bonjourService != null && _settings!.AutoStartBonjour)
                    {
                        await _bonjourService.StartAsync();
                        UpdateBonjourStatus(_bonjourService.IsRunning);
                        // The shown address is replaced by the one the advertisement actually
                        // announces.
                        txtIpAddress.Text = _bonjourService.GetCurrentAdvertisedIp();
                        if (!_bonjourService.IsRunning)
                        {
                            Log("[WARNING] Bonjour failed to start - iPad may not discover this server automatically");
                        }
                    }

                    // Keep the laptop awake while serving + spot a lid-close policy
                    // that would drop a tethered iPad mid-event (asked once per run).
                    _powerManager!.PreventSleep();
                    // PreventSleep is matched by RestoreSleep in StopServerAsync.
                    CheckLidClosePolicy();
                }
            }
            catch (Exception ex)
            {
                Log($"[ERROR] Failed to start server: {ex.Message}");
                MessageBox.Show($"Failed to start server: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// One-time, at server start: if Windows is configured to sleep (or
        /// hibernate) when the laptop lid closes, an event operator who closes
        /// the lid kills the server mid-order. Offer a one-click fix instead of
        /// leaving it as external advice.
        /// </summary>
        private void CheckLidClosePolicy()
        {
            // The flag is set before the dialog, so once the question has been shown it is never
            // repeated during this run, whatever the answer. If the policy is already harmless,
            // the flag stays false and a later start checks again.
            if (_lidClosePromptShown || !_powerManager!.LidCloseWouldStopServer())
            {
                return;
            }
            _lidClosePromptShown = true;

            var answer = MessageBox.Show(
                "Windows is set to put this laptop to sleep when the lid is closed.\n" +
                "That would stop the print server in the middle of an event.\n\n" +
                "Change it so the laptop keeps running with the lid closed?\n" +
                "(Windows will ask for administrator permission.)",
                "Keep Running With Lid Closed",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (answer != MessageBoxResult.Yes)
            {
                Log("[POWER] Lid-close fix declined - closing the lid will stop the server");
                return;
            }

            // If the automatic change fails, the manual steps are shown instead.
            if (_powerManager!.TryDisableLidCloseSleep())
            {
                AddActivityEntry("💤 Lid can now be closed — server keeps running");
            }
            else
            {
                MessageBox.Show(
                    "Could not change the lid setting automatically.\n\n" +
                    "You can change it manually:\n" +
                    "Control Panel → Power Options → \"Choose what closing the lid does\"\n" +
                    "→ set both \"On battery\" and \"Plugged in\" to \"Do nothing\".",
                    "Change It Manually", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void BtnStartServer_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved first, so the queue and advertisement use the current values. The
            // port itself was fixed when PrintServerService was constructed.
            SaveSettingsFromUI();
            await StartServerAsync();
        }
        
        private async void BtnStopServer_Click(object sender, RoutedEventArgs e)
        {
            await StopServerAsync();
        }
        
        /// <summary>
        /// Stops in this order: server, advertisement, sleep policy. An exception from the server
        /// stop skips the remaining steps and is only logged, with no dialog.
        /// </summary>
        private async Task StopServerAsync()
        {
            try
            {
                if (_printServer != null)
                {
                    await _printServer.StopAsync();
                    UpdateServerStatus(false);
                }

                if (_bonjourService != null)
                {
                    _bonjourService.Stop();
                    UpdateBonjourStatus(false);
                }

                _powerManager!.RestoreSleep();
            }
            catch (Exception ex)
            {
                Log($"[ERROR] Failed to stop server: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Swaps the Start and Stop buttons so only the valid action shows. "Online" here means
        /// listening, not that a client is connected.
        /// </summary>
        private void UpdateServerStatus(bool isRunning)
        {
            if (isRunning)
            {
                txtStatus.Text = "Online — waiting for iPad";
                statusDot.Fill = new SolidColorBrush(StatusWaiting);  // waiting for device
                btnStartServer.Visibility = Visibility.Collapsed;
                btnStopServer.Visibility = Visibility.Visible;
            }
            else
            {
                txtStatus.Text = "Offline";
                statusDot.Fill = new SolidColorBrush(StatusOffline);
                btnStartServer.Visibility = Visibility.Visible;
                btnStopServer.Visibility = Visibility.Collapsed;
            }
        }
        
        private void UpdateBonjourStatus(bool isRunning)
        {
            if (isRunning)
            {
                txtBonjourStatus.Text = "Active";
                txtBonjourStatus.Foreground = ProfitPositiveBrush;
            }
            else
            {
                txtBonjourStatus.Text = "Off";
                txtBonjourStatus.Foreground = FinanceTextMuted;
            }
        }
        
        #endregion

        #region Logging

        private void BtnClearConsole_Click(object sender, RoutedEventArgs e)
        {
            txtConsole.Text = string.Empty;
        }

        /// <summary>
        /// Public, and passed to every service as its log callback. File writes are serialised by a
        /// static lock because callers can be on several threads, and any IO error is swallowed.
        /// The UI append then goes through Dispatcher.Invoke, which blocks a background caller
        /// until the console has been updated.
        /// </summary>
        public void Log(string message)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            var logEntry = $"[{timestamp}] {message}\n";

            // Persist to disk first so the transcript survives even if the UI is gone
            try
            {
                lock (_logFileLock)
                {
                    // The folder is created again if needed on each call, so removing the logs
                    // folder while running does not stop logging.
                    Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
                    File.AppendAllText(_logFilePath, logEntry);
                }
            }
            catch { /* never let logging break the app */ }

            Dispatcher.Invoke(() =>
            {
                // The console text keeps growing for the whole run until the Clear button empties
                // it.
                txtConsole.Text += logEntry;
                consoleScroller.ScrollToEnd();
            });
        }
        
        #endregion

        #region Buffer Status
        
        /// <summary>
        /// Mirrors one queue snapshot onto the buffer bars, slot circles, per-type counters and
        /// today's totals. Slots light up by count: with StripCount 1, only strip slot 1 is filled.
        /// </summary>
        private void OnBufferStatusChanged(object? sender, BufferStatusEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // Update strip buffer (2 slots)
                progressStrip.Maximum = e.StripMax;
                progressStrip.Value = e.StripCount;
                txtStripBufferStatus.Text = $"{e.StripCount} of {e.StripMax}";
                
                // Color code slot circles - filled = brand primary
                UpdateSlotVisual(stripSlot1, e.StripCount >= 1);
                UpdateSlotVisual(stripSlot2, e.StripCount >= 2);
                
                // Update grid buffer (2 or 4 slots depending on paper size)
                progressGrid.Maximum = e.GridMax;
                progressGrid.Value = e.GridCount;
                txtGridBufferStatus.Text = $"{e.GridCount} of {e.GridMax}";
                
                UpdateSlotVisual(gridSlot1, e.GridCount >= 1);
                UpdateSlotVisual(gridSlot2, e.GridCount >= 2);
                
                // Only update slot 3 and 4 if they're visible (4 slots mode)
                if (e.GridMax > 2)
                {
                    UpdateSlotVisual(gridSlot3, e.GridCount >= 3);
                    UpdateSlotVisual(gridSlot4, e.GridCount >= 4);
                }
                
                // Update print counts
                txtStripPrintCount.Text = e.StripPrintCount.ToString();
                txtGridPrintCount.Text = e.GridPrintCount.ToString();
                txtStandardPrintCount.Text = e.StandardPrintCount.ToString();
                txtId68PrintCount.Text = e.Id68PrintCount.ToString();
                txtId44PrintCount.Text = e.Id44PrintCount.ToString();
                
                // Update today's prints section
                var total = e.StripPrintCount + e.GridPrintCount + e.StandardPrintCount + e.Id68PrintCount + e.Id44PrintCount;
                txtTotalPrintsToday.Text = total.ToString();
                txtStripPrintsToday.Text = e.StripPrintCount.ToString();
                txtGridPrintsToday.Text = e.GridPrintCount.ToString();
                txtStandardPrintsToday.Text = e.StandardPrintCount.ToString();
                txtId68PrintsToday.Text = e.Id68PrintCount.ToString();
                txtId44PrintsToday.Text = e.Id44PrintCount.ToString();
                
                // Update print status display
                if (e.IsPrinting)
                {
                    // Currently printing
                    if (e.CurrentPrintJob?.Contains("strip") == true)
                    {
                        txtStripPrintStatus.Text = $"Printing...";
                        AddActivityEntry("🖨 Printing Photo Strip...");
                    }
                    else if (e.CurrentPrintJob?.Contains("grid") == true)
                    {
                        txtGridPrintStatus.Text = $"Printing...";
                        AddActivityEntry("🖨 Printing Photo Grid...");
                    }
                }
                else
                {
                    // Waiting - show countdown timers
                    if (e.StripCount > 0)
                    {
                        txtStripPrintStatus.Text = e.StripSecondsRemaining > 0 
                            ? $"⏱ {e.StripSecondsRemaining}s" 
                            : "Waiting...";
                    }
                    else
                    {
                        txtStripPrintStatus.Text = "";
                    }
                    
                    if (e.GridCount > 0)
                    {
                        txtGridPrintStatus.Text = e.GridSecondsRemaining > 0 
                            ? $"⏱ {e.GridSecondsRemaining}s" 
                            : "Waiting...";
                    }
                    else
                    {
                        txtGridPrintStatus.Text = "";
                    }
                }
            });
        }
        
        /// <summary>
        /// New brushes are built on each call. When a slot is emptied, its number is restored from
        /// the first of the digits 1 to 4 found in the control's name, checked in that order.
        /// </summary>
        private void UpdateSlotVisual(System.Windows.Controls.Border slot, bool isFilled)
        {
            if (isFilled)
            {
                slot.Background = new SolidColorBrush(SlotFilled);
                slot.BorderBrush = new SolidColorBrush(SlotBorderFilled);
                if (slot.Child is TextBlock tb)
                {
                    tb.Text = "✓";
                    tb.Foreground = new SolidColorBrush(Colors.White);
                }
            }
            else
            {
                slot.Background = new SolidColorBrush(SlotEmpty);
                slot.BorderBrush = new SolidColorBrush(SlotBorderEmpty);
                if (slot.Child is TextBlock tb)
                {
                    if (slot.Name.Contains("1")) tb.Text = "1";
                    else if (slot.Name.Contains("2")) tb.Text = "2";
                    else if (slot.Name.Contains("3")) tb.Text = "3";
                    else if (slot.Name.Contains("4")) tb.Text = "4";
                    tb.Foreground = new SolidColorBrush(SlotNumberIdle);
                }
            }
        }
        
        #endregion

        #region Window Controls
        
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged from any spot whose own element does not take the press.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
        
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        
        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        #endregion

        #region Settings

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Printers and ticket status are refreshed each time the drawer opens, so printers
            // added since startup appear.
            RefreshPrinterList();
            UpdatePrinterConfigStatus();
            settingsOverlay.Visibility = Visibility.Visible;
        }
        
        private async void BtnCloseSettings_Click(object sender, RoutedEventArgs e)
        {
            await CloseSettingsSavingAsync();
        }
        
        private async void SettingsBackdrop_Click(object sender, MouseButtonEventArgs e)
        {
            // Click outside the panel to close
            await CloseSettingsSavingAsync();
        }
        
        /// <summary>
        /// Saves before hiding, so the last edit in a focused field is kept. If the advertisement
        /// is running, it is then refreshed with the reason "settings saved".
        /// </summary>
        private async Task CloseSettingsSavingAsync()
        {
            SaveSettingsFromUI();
            settingsOverlay.Visibility = Visibility.Collapsed;
            Log("Settings saved");
            await RefreshBonjourIfRunningAsync("settings saved");
        }
        
        private void BtnRefreshPrinters_Click(object sender, RoutedEventArgs e)
        {
            RefreshPrinterList();
            Log("Printers refreshed");
            // Not awaited; RefreshBonjourIfRunningAsync catches and logs its own errors.
            _ = RefreshBonjourIfRunningAsync("manual settings refresh");
        }
        
        private async void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // The manual button remains for clear user verification; ordinary
            // field changes are saved immediately by the auto-save handlers.
            // Commit a focused textbox's last keystroke first.
            if (System.Windows.Input.Keyboard.FocusedElement is TextBox focusedBox)
            {
                // Moving focus raises LostFocus on the box, which already runs the auto-save
                // handler; the explicit save below then runs as well.
                focusedBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }

            SaveSettingsFromUI();
            UpdatePrinterConfigStatus();
            ShowSettingsSaved();
            Log("Settings saved");
            await RefreshBonjourIfRunningAsync("settings saved");
        }

        /// <summary>
        /// Does nothing unless the advertisement is running. A failed refresh is logged as a
        /// warning and leaves the last shown state on screen.
        /// </summary>
        private async Task RefreshBonjourIfRunningAsync(string reason)
        {
            if (_bonjourService == null || !_bonjourService.IsRunning)
            {
                return;
            }

            try
            {
                await _bonjourService.RefreshAsync(reason);
                UpdateBonjourStatus(_bonjourService.IsRunning);
                txtIpAddress.Text = _bonjourService.GetCurrentAdvertisedIp();
            }
            catch (Exception ex)
            {
                Log($"[WARNING] Failed to refresh Bonjour advertisement: {ex.Message}");
            }
        }
        
        private void BtnConfigurePrinter1_Click(object sender, RoutedEventArgs e)
        {
            ConfigurePrinterForType(cmbPrinter1, "strip_2x6", txtPrinter1Status);
        }
        
        private void BtnConfigurePrinter2_Click(object sender, RoutedEventArgs e)
        {
            // Use the correct config based on selected paper size
            var configName = GetSelectedGridPaperSize() == "6x4" ? "grid_6x4" : "grid_6x8";
            // The grid ticket name is chosen at click time, so each paper size keeps its own saved
            // ticket.
            ConfigurePrinterForType(cmbPrinter2, configName, txtPrinter2Status);
        }
        
        private void BtnConfigurePrinter3_Click(object sender, RoutedEventArgs e)
        {
            ConfigurePrinterForType(cmbPrinter3, "standard_6x4", txtPrinter3Status);
        }
        
        private void BtnConfigurePrinter4_Click(object sender, RoutedEventArgs e)
        {
            ConfigurePrinterForType(cmbPrinter4, "id_6x8", txtPrinter4Status);
        }
        
        /// <summary>
        /// Needs a selected printer; with none, it only shows a warning.
        /// </summary>
        private void ConfigurePrinterForType(ComboBox printerComboBox, string configName, TextBlock statusText)
        {
            var printerName = printerComboBox.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(printerName))
            {
                MessageBox.Show("Please select a printer first.", "No Printer Selected", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            Log($"Opening print settings for {printerName}...");
            // True only when the printer dialog was confirmed and its ticket saved. Cancelling
            // stores nothing and leaves the status line as it was.
            if (_printingService!.ConfigurePrinter(printerName, configName))
            {
                // After a confirmed dialog, settings are saved and the status line is redrawn from
                // the new ticket.
                SaveSettingsFromUI();
                ShowTicketStatus(statusText, configName, printerComboBox);
                ShowSettingsSaved();
                Log($"Print settings saved for {configName}");
            }
            else
            {
                Log($"Print settings cancelled for {configName}");
            }
        }
        
        private void UpdatePrinterConfigStatus()
        {
            // The grid status follows the selected paper size: after switching to 6×4, the line
            // reports the grid_6x4 ticket, and it is blank if none was saved.
            var gridConfigName = GetSelectedGridPaperSize() == "6x4" ? "grid_6x4" : "grid_6x8";

            // Config 1: Photo Strip (2x6 ticket)
            ShowTicketStatus(txtPrinter1Status, "strip_2x6", cmbPrinter1);
            
            // Config 2: Photo Grid (6x4 or 6x8 based on selection)
            ShowTicketStatus(txtPrinter2Status, gridConfigName, cmbPrinter2);
            
            // Config 3: Standard Print (always 6x4)
            ShowTicketStatus(txtPrinter3Status, "standard_6x4", cmbPrinter3);

            // Config 4: ID 6x8
            ShowTicketStatus(txtPrinter4Status, "id_6x8", cmbPrinter4);
        }

        /// <summary>
        /// Shows which ticket each Configure button stored, and whether that ticket prints
        /// the photo paper this queue expects. A saved ticket that prints something else is
        /// flagged.
        /// </summary>
        private void ShowTicketStatus(TextBlock statusText, string configName, ComboBox printerComboBox)
        {
            // There are three outcomes. No saved ticket gives an empty line. A mismatch names both
            // the page that is printed and the expected ticket label. Otherwise the line shows a
            // check mark, with the label when there is one.
            var health = _printingService!.CheckTicket(configName, printerComboBox.SelectedItem?.ToString());

            if (!health.Exists)
            {
                statusText.Text = "";
                return;
            }

            if (health.Mismatch)
            {
                statusText.Text = $"⚠ Prints {health.PageLabel}, not {health.TicketLabel} — Configure again";
                statusText.Foreground = ProfitNegativeBrush;
                return;
            }

            statusText.Text = string.IsNullOrEmpty(health.TicketLabel)
                ? "✓ Configured"
                : $"✓ Configured · {health.TicketLabel}";
            statusText.Foreground = ProfitPositiveBrush;
        }

        #endregion

        #region Finance

        // Built once, used for every row/line/swatch — no per-refresh allocation.
        private static readonly SolidColorBrush ProfitPositiveBrush = new(Color.FromRgb(95, 112, 80));    // sage-ish ok color
        /// <summary>
        /// These brushes are also used outside the finance panel, by the activity rows, ticket
        /// status lines and advertisement status.
        /// </summary>
        private static readonly SolidColorBrush ProfitNegativeBrush = new(Color.FromRgb(179, 64, 47));    // terracotta
        private static readonly SolidColorBrush EventActiveBrush    = new(Color.FromRgb(125, 143, 105));  // sage
        private static readonly SolidColorBrush EventIdleBrush      = new(Color.FromRgb(162, 147, 139));  // ink-muted
        private static readonly SolidColorBrush FinanceTextPrimary  = new(Color.FromRgb(43, 35, 32));     // ink
        private static readonly SolidColorBrush FinanceTextSecondary = new(Color.FromRgb(122, 106, 98));  // ink-soft
        private static readonly SolidColorBrush FinanceTextMuted    = new(Color.FromRgb(162, 147, 139));  // ink-muted
        private static readonly SolidColorBrush FinanceRowFill      = new(Color.FromRgb(244, 238, 232));  // paper-tint

        /// <summary>
        /// Required amounts use Money.Edit, and the optional per-type cost overrides use
        /// EditOptional.
        /// </summary>
        private void LoadFinanceSettingsToUI()
        {
            var f = _financeManager!.Settings;
            txtCurrencySymbol.Text = f.CurrencySymbol;
            txtCost4x6.Text = Money.Edit(f.Cost4x6);
            txtCost6x8.Text = Money.Edit(f.Cost6x8);
            txtCostStrip.Text = Money.EditOptional(f.CostOverrideStrip);
            txtCostGrid.Text = Money.EditOptional(f.CostOverrideGrid);
            txtCostStandard.Text = Money.EditOptional(f.CostOverrideStandard);
            txtCostId68.Text = Money.EditOptional(f.CostOverrideId68);
            txtCostId44.Text = Money.EditOptional(f.CostOverrideId44);
            txtPriceStrip.Text = Money.Edit(f.PriceStrip);
            txtPriceGrid.Text = Money.Edit(f.PriceGrid);
            txtPriceStandard.Text = Money.Edit(f.PriceStandard);
            txtPriceId68.Text = Money.Edit(f.PriceId68);
            txtPriceId44.Text = Money.Edit(f.PriceId44);
            txtDefaultFlatFee.Text = Money.Edit(f.DefaultFlatFee);
            txtDefaultExtraCosts.Text = Money.Edit(f.DefaultExtraCosts);
        }

        /// <summary>
        /// A new settings object is built from the boxes on each save. Required amounts fall back
        /// to 0 when they cannot be parsed, and a blank or whitespace currency symbol becomes "".
        /// </summary>
        private void SaveFinanceSettingsFromUI()
        {
            var updated = new FinanceSettings
            {
                CurrencySymbol = string.IsNullOrWhiteSpace(txtCurrencySymbol.Text) ? "" : txtCurrencySymbol.Text.Trim(),
                Cost4x6 = Money.Parse(txtCost4x6.Text, 0m),
                Cost6x8 = Money.Parse(txtCost6x8.Text, 0m),
                // Left blank = track the ticket; 0 is a real value and means "free".
                CostOverrideStrip = Money.ParseOptional(txtCostStrip.Text),
                CostOverrideGrid = Money.ParseOptional(txtCostGrid.Text),
                CostOverrideStandard = Money.ParseOptional(txtCostStandard.Text),
                CostOverrideId68 = Money.ParseOptional(txtCostId68.Text),
                CostOverrideId44 = Money.ParseOptional(txtCostId44.Text),
                PriceStrip = Money.Parse(txtPriceStrip.Text, 0m),
                PriceGrid = Money.Parse(txtPriceGrid.Text, 0m),
                PriceStandard = Money.Parse(txtPriceStandard.Text, 0m),
                PriceId68 = Money.Parse(txtPriceId68.Text, 0m),
                PriceId44 = Money.Parse(txtPriceId44.Text, 0m),
                DefaultFlatFee = Money.Parse(txtDefaultFlatFee.Text, 0m),
                DefaultExtraCosts = Money.Parse(txtDefaultExtraCosts.Text, 0m)
            };
            _financeManager!.UpdateSettings(updated);
        }

        /// <summary>
        /// Records one printed item against the current event, keyed on what the
        /// queue printed and the media it was printed on.
        /// </summary>
        private void OnPrintCompleted(object? sender, PrintCompletedEventArgs e)
        {
            // Exceptions are caught and logged here, so a finance failure does not escape into the
            // queue manager that raised the event.
            try
            {
                _financeManager!.RecordPrint(e.Kind, e.Media);
            }
            catch (Exception ex)
            {
                Log($"[ERROR] Failed to record print for finance: {ex.Message}");
            }
        }

        private void OnFinanceChanged(object? sender, EventArgs e)
        {
            // RefreshFinanceUI moves itself onto the UI thread, so this handler can be raised from
            // any thread.
            RefreshFinanceUI();
        }

        /// <summary>Refreshes the mini-card and (if open) the Finance panel. Must run on UI thread.</summary>
        private void RefreshFinanceUI()
        {
            // When called off the UI thread, it re-enters itself through Dispatcher.Invoke and
            // returns, so the body always runs on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RefreshFinanceUI);
                return;
            }

            // An event counts as running only when both its info and its totals are present. If
            // either is missing, the idle mini-card and the no-event panel are shown.
            var symbol = _financeManager!.CurrencySymbol;
            var info = _financeManager.CurrentEventInfo();
            var totals = _financeManager.ComputeCurrentTotals();

            // Mini-card
            if (info == null || totals == null)
            {
                eventDot.Fill = EventIdleBrush;
                txtMiniEventName.Text = "No event running";
                txtMiniEventCost.Text = "Click to start an event";
                txtMiniEventProfit.Text = "";
            }
            else
            {
                eventDot.Fill = EventActiveBrush;
                txtMiniEventName.Text = info.Value.Name;
                txtMiniEventCost.Text = $"{totals.TotalPrints} prints • cost {Money.Format(totals.TotalCost, symbol)}";
                txtMiniEventProfit.Text = Money.Format(totals.Profit, symbol);
                txtMiniEventProfit.Foreground = totals.Profit >= 0
                    ? ProfitPositiveBrush
                    : ProfitNegativeBrush;
            }

            // Finance panel
            bool hasEvent = info != null && totals != null;
            panelNoEvent.Visibility = hasEvent ? Visibility.Collapsed : Visibility.Visible;
            panelActiveEvent.Visibility = hasEvent ? Visibility.Visible : Visibility.Collapsed;

            if (hasEvent)
            {
                var (name, started, elapsed, flatFee, extraCosts) = info!.Value;
                // Don't clobber fields the operator is typing in.
                if (!txtEventName.IsFocused) txtEventName.Text = name;
                if (!txtEventFlatFee.IsFocused) txtEventFlatFee.Text = Money.Edit(flatFee);
                if (!txtEventExtraCosts.IsFocused) txtEventExtraCosts.Text = Money.Edit(extraCosts);
                // A negative elapsed time is shown as zero. Hours come from the whole TotalHours
                // and minutes from the remainder: 125 minutes shows "2h 05m", and 26 hours shows
                // "26h 00m".
                TimeSpan e = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
                txtEventStarted.Text = $"Started {started:dd/MM/yyyy HH:mm} • running for {(int)e.TotalHours}h {e.Minutes:00}m";

                var t = totals!;
                BuildFinanceBreakdown(t, symbol);
                txtFinSheets.Text = $"{t.Sheets4x6} × 4×6   |   {t.Sheets6x8} × 6×8";
                txtFinTotalRevenue.Text = Money.Format(t.TotalRevenue, symbol);
                // The cost label shows the media and extras split only when extras are above zero.
                txtFinCostLabel.Text = t.ExtraCosts > 0
                    ? $"Cost (media {Money.Format(t.MediaCost, symbol)} + extras {Money.Format(t.ExtraCosts, symbol)})"
                    : "Cost";
                txtFinTotalCost.Text = Money.Format(t.TotalCost, symbol);
                txtFinProfit.Text = Money.Format(t.Profit, symbol);
                txtFinProfit.Foreground = t.Profit >= 0
                    ? ProfitPositiveBrush
                    : ProfitNegativeBrush;
                // Per-print figures appear only when there is at least one print.
                txtFinPerPrint.Text = t.TotalPrints > 0
                    ? $"{Money.Format(t.CostPerPrint, symbol)} cost per print • {Money.Format(t.ProfitPerPrint, symbol)} profit per print • " +
                      $"margin {t.MarginPercent:F0}%"
                    : "No prints yet";
            }

            // The history is rebuilt on every refresh, whether or not an event is running.
            BuildFinanceHistory(symbol);
        }

        /// <summary>
        /// Rows are cleared and rebuilt on each call. The columns are label (star), count (52),
        /// cost (90) and revenue (90) pixels wide. An event with no lines shows a placeholder
        /// instead.
        /// </summary>
        private void BuildFinanceBreakdown(EventTotals totals, string symbol)
        {
            financeBreakdown.Children.Clear();
            if (totals.Lines.Count == 0)
            {
                financeBreakdown.Children.Add(new TextBlock
                {
                    Text = "No prints yet in this event.",
                    FontSize = 12,
                    Foreground = FinanceTextMuted,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 12, 0, 12)
                });
                return;
            }

            foreach (var line in totals.Lines)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

                var label = new TextBlock
                {
                    Text = line.Label,
                    FontSize = 13,
                    Foreground = FinanceTextSecondary,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                var countText = new TextBlock
                {
                    Text = line.Count.ToString(),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Foreground = FinanceTextPrimary
                };
                Grid.SetColumn(countText, 1);
                grid.Children.Add(countText);

                var costText = new TextBlock
                {
                    Text = Money.Format(line.Cost, symbol),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Foreground = FinanceTextSecondary
                };
                Grid.SetColumn(costText, 2);
                grid.Children.Add(costText);

                var revText = new TextBlock
                {
                    Text = Money.Format(line.Revenue, symbol),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Foreground = FinanceTextSecondary
                };
                Grid.SetColumn(revText, 3);
                grid.Children.Add(revText);

                financeBreakdown.Children.Add(grid);
            }
        }

        /// <summary>
        /// Each finished event becomes a card, with its totals recomputed from the record. Cards
        /// are rebuilt from scratch, so the old delete buttons and their handlers go away with
        /// Clear.
        /// </summary>
        private void BuildFinanceHistory(string symbol)
        {
            financeHistoryPanel.Children.Clear();
            if (_financeManager!.History.Count == 0)
            {
                financeHistoryPanel.Children.Add(new TextBlock
                {
                    Text = "No finished events yet.",
                    FontSize = 12,
                    Foreground = FinanceTextMuted,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 12, 0, 12)
                });
                return;
            }

            foreach (var record in _financeManager.History)
            {
                var t = FinanceManager.ComputeTotals(record);
                // A record's own currency symbol wins; records without one use the current symbol.
                var recordSymbol = string.IsNullOrEmpty(record.Pricing?.CurrencySymbol) ? symbol : record.Pricing!.CurrencySymbol;

                var card = new System.Windows.Controls.Border
                {
                    Background = FinanceRowFill,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var info = new StackPanel();
                info.Children.Add(new TextBlock
                {
                    Text = record.Name,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = FinanceTextPrimary,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                info.Children.Add(new TextBlock
                {
                    Text = $"{record.StartedAt:dd/MM/yyyy} • {t.TotalPrints} prints • " +
                           $"revenue {Money.Format(t.TotalRevenue, recordSymbol)} • " +
                           $"cost {Money.Format(t.TotalCost, recordSymbol)}",
                    FontSize = 11,
                    Foreground = FinanceTextMuted,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                Grid.SetColumn(info, 0);
                grid.Children.Add(info);

                var profit = new TextBlock
                {
                    Text = Money.Format(t.Profit, recordSymbol),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                    Foreground = t.Profit >= 0
                        ? ProfitPositiveBrush
                        : ProfitNegativeBrush
                };
                Grid.SetColumn(profit, 1);
                grid.Children.Add(profit);

                // The record's Id is carried in Tag, and BtnDeleteHistoryEvent_Click reads it back
                // as a string.
                var deleteBtn = new System.Windows.Controls.Button
                {
                    Content = "✕",
                    Style = (Style)FindResource("IconButton"),
                    Tag = record.Id,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    ToolTip = "Delete this event"
                };
                deleteBtn.Click += BtnDeleteHistoryEvent_Click;
                Grid.SetColumn(deleteBtn, 2);
                grid.Children.Add(deleteBtn);

                card.Child = grid;
                financeHistoryPanel.Children.Add(card);
            }
        }

        private void BtnFinance_Click(object sender, RoutedEventArgs e)
        {
            OpenFinancePanel();
        }

        private void FinanceMiniCard_Click(object sender, MouseButtonEventArgs e)
        {
            OpenFinancePanel();
        }

        /// <summary>
        /// Refreshes first so the panel opens with current totals. With no running event, the name
        /// box is prefilled with "Event " plus today's date in dd/MM/yyyy and selected, so typing
        /// replaces it.
        /// </summary>
        private void OpenFinancePanel()
        {
            RefreshFinanceUI();
            financeOverlay.Visibility = Visibility.Visible;
            if (!_financeManager!.HasActiveEvent)
            {
                txtNewEventName.Text = $"Event {DateTime.Now:dd/MM/yyyy}";
                txtNewEventName.Focus();
                txtNewEventName.SelectAll();
            }
        }

        private void BtnCloseFinance_Click(object sender, RoutedEventArgs e)
        {
            // Commits before hiding, so a fee typed into a box that still has focus is kept.
            CommitCurrentEventFields();
            financeOverlay.Visibility = Visibility.Collapsed;
        }

        private void FinanceBackdrop_Click(object sender, MouseButtonEventArgs e)
        {
            CommitCurrentEventFields();
            financeOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnStartEvent_Click(object sender, RoutedEventArgs e)
        {
            // The typed name is passed unchanged.
            var record = _financeManager!.StartEvent(txtNewEventName.Text);
            Log($"[FINANCE] Tracking event '{record.Name}'");
        }

        /// <summary>
        /// Pending edits are committed first, so the confirmation shows the final totals. Nothing
        /// happens if info or totals are missing or the operator answers No. After the event ends,
        /// the name box is prefilled for the next one.
        /// </summary>
        private void BtnEndEvent_Click(object sender, RoutedEventArgs e)
        {
            if (!_financeManager!.HasActiveEvent) return;

            // Make sure any in-flight field edit is saved before we measure the event.
            CommitCurrentEventFields();

            var info = _financeManager.CurrentEventInfo();
            var totals = _financeManager.ComputeCurrentTotals();
            if (info == null || totals == null) return;

            var symbol = _financeManager.CurrencySymbol;
            var confirm = MessageBox.Show(
                $"Close event \"{info.Value.Name}\"?\n\n" +
                $"Prints: {totals.TotalPrints}\n" +
                $"Sheets: {totals.Sheets4x6} × 4×6, {totals.Sheets6x8} × 6×8\n" +
                $"Revenue: {Money.Format(totals.TotalRevenue, symbol)}\n" +
                $"Cost: {Money.Format(totals.TotalCost, symbol)}\n" +
                $"Profit: {Money.Format(totals.Profit, symbol)}",
                "End Event", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            _financeManager.EndEvent();
            txtNewEventName.Text = $"Event {DateTime.Now:dd/MM/yyyy}";
        }

        /// <summary>
        /// Does nothing without a running event. A fee or extras entry that cannot be parsed
        /// becomes 0.
        /// </summary>
        private void CommitCurrentEventFields()
        {
            if (!_financeManager!.HasActiveEvent) return;
            _financeManager.UpdateCurrentEvent(
                txtEventName.Text,
                Money.Parse(txtEventFlatFee.Text, 0m),
                Money.Parse(txtEventExtraCosts.Text, 0m),
                null);
        }

        private void EventField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Ignored before load, like the settings fields.
            if (!IsLoaded) return;
            CommitCurrentEventFields();
        }

        private void BtnDeleteHistoryEvent_Click(object sender, RoutedEventArgs e)
        {
            // Ignores senders that are not buttons with a string Tag; the record is deleted only
            // after confirmation.
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string id) return;
            var confirm = MessageBox.Show(
                "Delete this event from the history?",
                "Delete Event", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            _financeManager!.DeleteHistoryEvent(id);
        }

        private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            // With an empty history it returns without a dialog; otherwise the prompt shows the
            // number of events.
            if (_financeManager!.History.Count == 0) return;
            var confirm = MessageBox.Show(
                $"Delete all {_financeManager.History.Count} event(s) from the history?\n\nThis cannot be undone.",
                "Clear History", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            _financeManager.ClearHistory();
        }

        #endregion

        #region Close Handler

        /// <summary>
        /// Commits unsaved event fields, detaches handlers so later events do not touch closed
        /// controls, unsubscribes from the static power event, disposes the cloud client, and then
        /// stops the server. base.OnClosing runs after the await.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Don't lose an in-flight flat-fee/extras edit on close.
            CommitCurrentEventFields();

            // Detach UI subscriptions so we don't touch a closed window.
            if (_queueManager != null)
            {
                _queueManager.BufferStatusChanged -= OnBufferStatusChanged;
                _queueManager.PrintCompleted -= OnPrintCompleted;
            }
            if (_financeManager != null)
            {
                _financeManager.Changed -= OnFinanceChanged;
            }
            if (_printServer != null)
            {
                _printServer.ClientConnected -= OnClientConnected;
                _printServer.ClientDisconnected -= OnClientDisconnected;
            }

            // SystemEvents is static, so without this unsubscribe it would keep a reference to
            // this window.
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _cloud!.Changed -= OnCloudChanged;
            _cloud.Dispose();

            await StopServerAsync();
            base.OnClosing(e);
        }

        #endregion

        #region Elvito Web

        /// <summary>
        /// Photos from the cloud go through the same print queue as photos from the
        /// iPad, so recognising the filename and printing run in exactly one place.
        /// The cloud is off until its account is logged in, so nothing changes for
        /// an event that is not using it.
        /// </summary>
        private void InitializeCloud()
        {
            // The state folder is the same app folder under ApplicationData that holds the log
            // folder.
            string stateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxleraPrintServer");

            var options = new CloudPrintOptions
            {
                StateFolder = stateFolder,
                TokenStore = new DpapiTokenStore(stateFolder),
                Queues = BuildCloudQueues,
                Print = (logicId, imageData) => ProcessIncomingImageAsync(logicId, imageData, true),
                Log = Log,
                Version = typeof(MainWindow).Assembly.GetName().Version?.ToString(2) ?? ""
            };

            _cloud = new CloudPrintClient(options);
            _cloud.Changed += OnCloudChanged;
            // The baseline signature is taken now, so a later save with unchanged printers does
            // not call QueuesChanged.
            _cloudQueuesSent = CloudQueuesSignature();

            txtCloudDailyMb.Text = _cloud.DailyLimitMb.ToString();
            txtCloudMaxPhotoMb.Text = _cloud.MaxPhotoMb.ToString();
            // Set only after both boxes hold the client's values; SaveSettingsFromUI waits for
            // this flag.
            _cloudLimitFieldsReady = true;

            // After standby or hibernation, tell the cloud client that the network is back.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        /// <summary>
        /// What Elvito Web prints with: the same printers the iPad uses.
        /// </summary>
        private IReadOnlyDictionary<string, string> BuildCloudQueues()
        {
            // Maps logic IDs to printer names from the settings. A null or empty printer leaves
            // its IDs out. Printer3 serves both "ID 6x4" and "ID 4x4", and Printer4 serves both
            // "ID 6x8" and "ID 8x6", so a full setup yields six entries, while an empty Printer2
            // leaves five.
            var queues = new Dictionary<string, string>();
            void Add(string logicId, string? printer)
            {
                if (!string.IsNullOrEmpty(printer)) queues[logicId] = printer;
            }

            Add("ID 2x6", _settings!.Printer1);
            Add("ID Grid", _settings.Printer2);
            Add("ID 6x4", _settings.Printer3);
            Add("ID 4x4", _settings.Printer3);
            Add("ID 6x8", _settings.Printer4);
            Add("ID 8x6", _settings.Printer4);

            return queues;
        }

        /// <summary>
        /// The printer setup changed in the settings drawer: tell the cloud right away
        /// instead of on its next scheduled update.
        /// </summary>
        private void NotifyCloudIfPrintersChanged()
        {
            // The four printer names are joined with "|", and null becomes empty, for example
            // "A|B||D". Any change in any slot, including clearing one, makes the string differ
            // and triggers a single QueuesChanged.
            var signature = CloudQueuesSignature();
            if (signature == _cloudQueuesSent) return;

            _cloudQueuesSent = signature;
            _cloud!.QueuesChanged();
        }

        private string CloudQueuesSignature()
        {
            return string.Join("|", _settings!.Printer1, _settings.Printer2, _settings.Printer3, _settings.Printer4);
        }

        private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Only Resume is acted on; other power mode changes are ignored.
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                _cloud!.NetworkCameBack();
            }
        }

        /// <summary>
        /// BeginInvoke queues the refresh without blocking the cloud client's thread.
        /// </summary>
        private void OnCloudChanged()
        {
            // The cloud talks from its own background thread.
            Dispatcher.BeginInvoke(new Action(RefreshCloudUI));
        }

        private void RefreshCloudUI()
        {
            // Dot colour: online and slow use the online colour; connecting, waiting, limit
            // reached and signed out use the waiting colour; any other state uses the muted
            // colour.
            var link = _cloud!.Link;
            bool enabled = _cloud.Enabled;
            bool signedIn = _cloud.IsSignedIn;

            Color c;
            switch (link)
            {
                case CloudLink.Online:
                case CloudLink.Slow:
                    c = StatusOnline;
                    break;
                case CloudLink.Connecting:
                case CloudLink.Waiting:
                case CloudLink.LimitReached:
                    c = StatusWaiting;
                    break;
                case CloudLink.SignedOut:
                    c = StatusWaiting;
                    break;
                default:
                    c = SlotNumberIdle;
                    break;
            }

            chkCloudEnabled.IsChecked = enabled;
            // The pill and the open-page button appear only while the client is enabled; disabling
            // it also closes an open cloud page.
            btnCloudOpenPage.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

            cloudPill.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            cloudPill.ToolTip = signedIn ? _cloud.StatusText : "Log in to receive the photos of your event";
            txtCloudPill.Text = signedIn ? "Elvito Web" : "Elvito Web — log in";
            cloudDot.Fill = new SolidColorBrush(c);

            if (!enabled)
            {
                cloudOverlay.Visibility = Visibility.Collapsed;
            }

            // ---- The cloud page itself ----
            panelCloudSignedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            panelCloudSignedIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

            bool signingIn = _cloud.IsSigningIn;
            btnCloudLogin.IsEnabled = !signingIn;
            btnCloudLogin.Content = signingIn ? "Logging in…" : "Log in";

            // The saved account email is filled in only when signed out, the box is empty and it
            // does not have focus, so it never overwrites typing.
            if (!signedIn && txtCloudEmail.Text.Length == 0 && !txtCloudEmail.IsFocused)
            {
                txtCloudEmail.Text = _cloud.Email;
            }

            // The error line is visible only when there is a non-empty error.
            string? signInError = _cloud.SignInError;
            txtCloudError.Text = signInError ?? "";
            txtCloudError.Visibility = string.IsNullOrEmpty(signInError) ? Visibility.Collapsed : Visibility.Visible;

            string glyph, headline, detail;
            // Headline and detail depend on the link state. LimitReached and Waiting add advice
            // after the client's own status text, and any other state shows the status text under
            // a plain heading.
            switch (link)
            {
                case CloudLink.Online:
                    (headline, detail, glyph) = ("Elvito Web is working", "Photos sent from your event print on this computer the moment they arrive.", "\uE73E");
                    break;
                case CloudLink.Slow:
                    (headline, detail, glyph) = ("Elvito Web is working", "Slow mode: this network blocks the live line, so photos are checked once a minute.", "\uE73E");
                    break;
                case CloudLink.Connecting:
                    (headline, detail, glyph) = ("Connecting to Elvito Web…", "This takes a few seconds.", "\uE895");
                    break;
                case CloudLink.LimitReached:
                    (headline, detail, glyph) = ("Daily limit reached", _cloud.StatusText + " Photos sent meanwhile wait on the site.", "\uE7BA");
                    break;
                case CloudLink.Waiting:
                    (headline, detail, glyph) = ("Elvito Web is not connected", _cloud.StatusText + " Check the internet on this computer. Photos sent meanwhile wait on the site.", "\uE783");
                    break;
                default:
                    (headline, detail, glyph) = ("Elvito Web", _cloud.StatusText, "\uE774");
                    break;
            }

            txtCloudHeadline.Text = headline;
            txtCloudStatus.Text = detail;
            txtCloudGlyph.Text = glyph;
            // On the page, Waiting uses the offline colour, while the pill keeps the waiting
            // colour.
            cloudPageDot.Fill = new SolidColorBrush(link == CloudLink.Waiting ? StatusOffline : c);

            string cloudEvent = _cloud.EventName;
            bool hasEvent = cloudEvent.Length > 0;
            txtCloudEvent.Text = hasEvent ? cloudEvent : "No event name yet";
            txtCloudEvent.Foreground = hasEvent ? FinanceTextPrimary : FinanceTextSecondary;
            txtCloudEventHint.Visibility = hasEvent ? Visibility.Collapsed : Visibility.Visible;

            txtCloudAccount.Text = _cloud.Email;
            txtCloudReceived.Text = _cloud.ReceivedCount.ToString();
            txtCloudUsage.Text = _cloud.UsageText;

            // The limit boxes are refreshed only when they lack keyboard focus, so an edit in
            // progress survives background refreshes.
            if (!txtCloudDailyMb.IsKeyboardFocused) txtCloudDailyMb.Text = _cloud.DailyLimitMb.ToString();
            if (!txtCloudMaxPhotoMb.IsKeyboardFocused) txtCloudMaxPhotoMb.Text = _cloud.MaxPhotoMb.ToString();

            // The feed gets an entry only when the online state flips. _cloudWasOnline starts
            // false, so the first online refresh posts "connected". Going offline posts
            // "disconnected" only when signed in and Waiting; other offline states update the flag
            // silently.
            bool nowOnline = link == CloudLink.Online || link == CloudLink.Slow;
            if (nowOnline != _cloudWasOnline)
            {
                _cloudWasOnline = nowOnline;
                if (nowOnline) AddActivityEntry("🌐 Elvito Web connected");
                else if (signedIn && link == CloudLink.Waiting) AddActivityEntry("🌐 Elvito Web disconnected — reconnecting");
            }

            // Photos that arrived while this computer was offline wait for the
            // operator to print or discard them.
            var held = _cloud.Held;
            // An empty held list hides both the banner and the note and returns; this is the
            // method's last step.
            if (held.Count == 0)
            {
                cloudHeldBanner.Visibility = Visibility.Collapsed;
                txtCloudHeldNote.Visibility = Visibility.Collapsed;
                return;
            }

            // Copies are summed across the held jobs: 3 jobs with 1, 2 and 1 copies give "3 photos
            // ... (4 copies)", and a single one-copy job gives "1 photo ... (1 copy)".
            int heldCopies = held.Sum(job => job.Copies);
            txtCloudHeldTitle.Text = $"{held.Count} photo{(held.Count == 1 ? "" : "s")} from Elvito Web arrived while this computer was offline " +
                                     $"({heldCopies} cop{(heldCopies == 1 ? "y" : "ies")})";
            // The oldest job is found by its minimum CreatedAt, which DescribeAge compares against
            // UTC now.
            txtCloudHeldDetail.Text = $"Oldest sent {DescribeAge(held.Min(job => job.CreatedAt))}. They were not printed automatically.";
            cloudHeldBanner.Visibility = Visibility.Visible;

            txtCloudHeldNote.Text = $"{held.Count} older photo{(held.Count == 1 ? " is" : "s are")} waiting for your decision on the main screen (Print now / Discard).";
            txtCloudHeldNote.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the Elvito Web page, from the top-bar pill or from its button in the Settings.
        /// </summary>
        private void OpenCloudPage()
        {
            // RefreshEvent is called first, then the page is drawn and shown. When signed out,
            // focus goes to the email box if it is empty and otherwise to the password box.
            _cloud!.RefreshEvent(TimeSpan.FromMinutes(1));
            RefreshCloudUI();

            cloudOverlay.Visibility = Visibility.Visible;

            // Signed out: put the cursor where the operator has to type.
            if (!_cloud.IsSignedIn)
            {
                if (txtCloudEmail.Text.Length == 0)
                {
                    txtCloudEmail.Focus();
                }
                else
                {
                    txtCloudPassword.Focus();
                }
            }
        }

        private void CloseCloudPage()
        {
            // The password box is emptied on close, so a typed password does not stay in it after
            // the page is hidden.
            txtCloudPassword.Clear();
            cloudOverlay.Visibility = Visibility.Collapsed;
        }

        private void CloudPill_Click(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so parent elements do not also act on the press.
            e.Handled = true;
            OpenCloudPage();
        }

        private void BtnCloudOpenPage_Click(object sender, RoutedEventArgs e) => OpenCloudPage();

        private void BtnCloseCloud_Click(object sender, RoutedEventArgs e) => CloseCloudPage();

        private void CloudBackdrop_Click(object sender, MouseButtonEventArgs e) => CloseCloudPage();

        private static string DescribeAge(DateTime sentUtc)
        {
            // Counts whole units, rounded down: 45 seconds is "just now", 59.9 minutes is "59
            // minutes ago", 90 minutes is "1 hour ago", and 47 hours is "1 day ago". A value of
            // exactly 1 takes the singular.
            TimeSpan age = DateTime.UtcNow - sentUtc;
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} minute{((int)age.TotalMinutes == 1 ? "" : "s")} ago";
            if (age.TotalHours < 24) return $"{(int)age.TotalHours} hour{((int)age.TotalHours == 1 ? "" : "s")} ago";
            return $"{(int)age.TotalDays} day{((int)age.TotalDays == 1 ? "" : "s")} ago";
        }

        private async void BtnCloudLogin_Click(object sender, RoutedEventArgs e)
        {
            // The password is copied and the box cleared before awaiting, so it leaves the screen
            // while sign-in runs; the email is passed as typed.
            string password = txtCloudPassword.Password;
            txtCloudPassword.Clear();

            await _cloud!.SignInAsync(txtCloudEmail.Text, password);
        }

        private void TxtCloudPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            e.Handled = true;
            // Enter in the password box reuses the login handler, and the key is marked handled so
            // it goes no further.
            BtnCloudLogin_Click(sender, e);
        }

        private void BtnCloudLogout_Click(object sender, RoutedEventArgs e)
        {
            _cloud!.SignOut();
        }

        private void ChkCloudEnabled_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox's new state is applied to the client, logged, and confirmed with the
            // saved indicator.
            bool wanted = chkCloudEnabled.IsChecked == true;
            _cloud!.Enabled = wanted;

            Log("[CLOUD] Elvito Web switched " + (wanted ? "on" : "off"));
            ShowSettingsSaved();

            // Turning it on without an account changes nothing until somebody logs in,
            // so open the page with the cursor where it belongs.
            if (wanted && !_cloud.IsSignedIn)
            {
                OpenCloudPage();
            }
        }

        private void TxtCloudEmail_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            e.Handled = true;
            // Enter moves from the email box to the password box.
            txtCloudPassword.Focus();
        }

        private void BtnCloudPrintHeld_Click(object sender, RoutedEventArgs e)
        {
            // Printing and discarding held photos are left to the client; the page redraws when it
            // raises Changed.
            _cloud!.PrintHeld();
        }

        private void BtnCloudDiscardHeld_Click(object sender, RoutedEventArgs e)
        {
            _cloud!.DiscardHeld();
        }

        #endregion
    }
}
