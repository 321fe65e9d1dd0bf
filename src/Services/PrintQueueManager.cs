using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace lornenix.Services;

/// <summary>
/// Routes each incoming image by logic id. Strips and grids are buffered until full, until a
/// per-type timeout, or until an explicit flush; ID and standard photos print immediately. Print
/// counts and buffer state are published through events.
/// </summary>
public class PrintQueueManager
{
    private readonly Action<string> _logger;
    private readonly ImageCompositor _compositor;
    private readonly PrintingService _printingService;

    // Buffers
    private readonly List<byte[]> _stripBuffer = new();
    private readonly List<byte[]> _gridBuffer = new();
    /// <summary>
    /// Separate locks let strip and grid buffering proceed without blocking each other.
    /// </summary>
    private readonly object _stripLock = new();
    private readonly object _gridLock = new();

    // Configuration (from MainWindow)
    public int StripBufferSize { get; set; } = 2; // Images needed for strip (default 2)
    public int GridBufferSize { get; set; } = 4; // Images needed for grid (default 4)
    public int GridColumns { get; set; } = 2;
    public int GridRows { get; set; } = 2;
    /// <summary>
    /// Only "6x4" is special-cased below, and any other value is handled as 6x8.
    /// </summary>
    public string GridPaperSize { get; set; } = "6x8"; // 6x8 or 6x4
    public MarginSettings StripMargins { get; set; } = new();
    public MarginSettings GridMargins { get; set; } = new();
    public MarginSettings StandardMargins { get; set; } = new();
    public double ExposureCompensationPercent { get; set; } = 100; // 100% = no change

    // Logic IDs
    public string StripLogicId { get; set; } = "strip_2x6";
    public string GridLogicId { get; set; } = "grid_6x8";
    public string StandardLogicId { get; set; } = "standard_6x4";
    public MarginSettings Id68Margins { get; set; } = new();

    // Timer-based buffer flush settings
    public int StripBufferTimeout { get; set; } = 0; // 0 = disabled, >0 = seconds before auto-print
    /// <summary>
    /// Both timeouts are in seconds and are multiplied by 1000 for the timer's millisecond
    /// interval.
    /// </summary>
    public int GridBufferTimeout { get; set; } = 0; // 0 = disabled, >0 = seconds before auto-print
    
    // Individual printer settings per job type
    public string? StripPrinter { get; set; }
    public string? GridPrinter { get; set; }
    public string? StandardPrinter { get; set; }
    public string? Id68Printer { get; set; }

    // Native 2x6 strip printing - skip pairing buffer
    // For printers with native 2x6 stock
    public bool StripNative2x6 { get; set; } = false;
    
    // Timer tracking for buffer flush - using System.Timers.Timer for Windows
    private System.Timers.Timer? _stripTimer;
    private System.Timers.Timer? _gridTimer;
    private DateTime _stripTimerStart;
    private DateTime _gridTimerStart;

    // Counters for performance tracking
    private int _stripPrintCount = 0;
    private int _gridPrintCount = 0;
    private int _standardPrintCount = 0;
    private int _id68PrintCount = 0;
    private int _id44PrintCount = 0;

    public event EventHandler<BufferStatusEventArgs>? BufferStatusChanged;
    public event EventHandler<PrintCompletedEventArgs>? PrintCompleted;

    public PrintQueueManager(Action<string> logger, ImageCompositor compositor, PrintingService printingService)
    {
        _logger = logger;
        _compositor = compositor;
        _printingService = printingService;
    }

    // =================================================================
    // id_ routes are detected before the strip/grid fallback check; that
    // order prevents silent Standard pass-through when keyword not matched
    // =================================================================
    public async Task<string?> ProcessImageAsync(string logicId, byte[] imageData)
    {
        // Null becomes "", so classification never throws. An empty id falls through to Standard.
        logicId = logicId?.Trim() ?? "";
        _logger($"[QUEUE] Processing image for logic: '{logicId}'");
        _logger($"[QUEUE] Configured IDs - Strip: '{StripLogicId}', Grid: '{GridLogicId}', Standard: '{StandardLogicId}'");

        switch (ClassifyLogicId(logicId, StripLogicId, GridLogicId))
        {
            case LogicRoute.Photo6x8:
                _logger($"[QUEUE] → Matched PHOTO 6x8 logic");
                // The literal "6x8" is passed for both 6x8 and 8x6 ids, so the compositor never
                // receives "8x6".
                return await ProcessIdPrintAsync("6x8", imageData);

            case LogicRoute.Photo4x4:
                _logger($"[QUEUE] → Matched PHOTO 4x4 logic");
                return await ProcessIdPrintAsync("4x4", imageData);

            case LogicRoute.Strip:
                _logger($"[QUEUE] → Matched STRIP logic");
                return await ProcessStripAsync(imageData);

            case LogicRoute.Grid:
                _logger($"[QUEUE] → Matched GRID logic");
                return await ProcessGridAsync(imageData);

            default:
                _logger($"[QUEUE] → Using STANDARD (pass-through) logic");
                return await ProcessStandardAsync(imageData);
        }
    }

    /// <summary>
    /// Pure classification of a logic_id into a print route (no I/O).
    /// Order matters: Photo id_ routes are detected first so their size keyword
    /// can't be shadowed by a later strip/grid/standard keyword, and the
    /// configured Strip/Grid ids always win over the generic fallback keywords.
    /// </summary>
    public static LogicRoute ClassifyLogicId(string logicId, string stripLogicId, string gridLogicId)
    {
        // Trimmed here as well, so direct callers get the same route as ProcessImageAsync.
        logicId = logicId?.Trim() ?? "";

        // A size embedded in an id_ logic id overrides every other keyword. For example,
        // "id_strip_6x8" goes to Photo6x8 and not to Strip.
        var idSize = DetectIdPrintSize(logicId);
        if (idSize == "4x4") {
            return LogicRoute.Photo4x4;
        }

        // Every non-null size other than "4x4" ("6x8" or "8x6") lands on Photo6x8.
        if (idSize != null) {
            return LogicRoute.Photo6x8;
        }

        // A configured or keyword match for strip is checked before grid, so an id containing both
        // "strip" and "grid" prints as a strip. "strip_4x4" without an id prefix also prints as a
        // strip, because the 4x4 fallback is only reached later.
        if (EqualsConfigured(stripLogicId, logicId) || Contains("strip", logicId) || Contains("2x6", logicId)) {
            return LogicRoute.Strip;
        }

        if (EqualsConfigured(gridLogicId, logicId) || Contains("grid", logicId)) {
            return LogicRoute.Grid;
        }

        // Fallback: check keywords 8x6 / 6x8 / 4x4
        if (Contains("6x8", logicId) || Contains("8x6", logicId)) {
            return LogicRoute.Photo6x8;
        }

        if (Contains("4x4", logicId)) {
            return LogicRoute.Photo4x4;
        }

        return LogicRoute.Standard;
    }

    private async Task<string?> ProcessStripAsync(byte[] imageData)
    {
        // === NATIVE 2x6 MODE: Skip pairing buffer, print directly ===
        if (StripNative2x6)
        {
            // Native mode never touches the strip buffer or its timer. Each image becomes its own
            // single 2x6 print immediately.
            if (imageData == null || imageData.Length == 0)
            {
                _logger($"[QUEUE] ? Ignoring empty image data for strip (native 2x6 mode)");
                return null;
            }

            return await PrintNativeStripAsync(imageData);
        }

        // === PAIRING MODE: 2 images side-by-side (original behavior) ===
        if (imageData == null || imageData.Length == 0)
        {
            // Empty image data is the flush signal rather than a photo. With nothing buffered it
            // returns null quietly, whereas the ID and Standard routes report "Empty image".
            lock (_stripLock)
            {
                if (_stripBuffer.Count == 0)
                {
                    _logger($"[QUEUE] ? Ignoring empty image data for strip");
                    return null;
                }
            }
        }
        else
        {
            lock (_stripLock)
            {
                _stripBuffer.Add(imageData);
            }
            _logger($"[QUEUE] Strip buffer: {_stripBuffer.Count}/{StripBufferSize} (image size: {imageData.Length / 1024}KB)");
            
            // ✅ Start/reset timer when an image is added
            StartOrResetStripTimer();
        }
        
        RaiseBufferStatusChanged(isPrinting: false, currentJob: null);

        lock (_stripLock)
        {
            // The non-empty check is what lets an empty call skip the wait. The timer and
            // FlushBuffersAsync send an empty array so that a partial buffer is composed below
            // StripBufferSize.
            if (_stripBuffer.Count < StripBufferSize && imageData != null && imageData.Length > 0)
            {
                _logger($"[QUEUE] ? Waiting for {StripBufferSize - _stripBuffer.Count} more image(s) to complete strip");
                
                // Show countdown if timer is active
                if (StripBufferTimeout > 0)
                {
                    var remaining = GetStripSecondsRemaining();
                    _logger($"[QUEUE] ? Auto-print in {remaining} seconds if buffer not filled");
                }
                
                return null;
            }
        }

        // Got enough images - stop timer and compose
        StopStripTimer();
        _logger($"[QUEUE] ?? Strip buffer ready - starting composition...");
        
        // Switch to printing mode
        RaiseBufferStatusChanged(isPrinting: true, currentJob: "strip_2x6");
        
        // Pair the images
        byte[]? composite = null;
        lock (_stripLock)
        {
            try
            {
                // Only the first two buffered images are composed. Only those are removed below,
                // so any extra images are kept for a later strip.
                if (_stripBuffer.Count >= 2)
                {
                    composite = _compositor.Create2x6Composite(_stripBuffer[0], _stripBuffer[1], 
                        StripMargins, ExposureCompensationPercent);
                }
                else if (_stripBuffer.Count == 1)
                {
                    // Duplicate single image
                    composite = _compositor.Create2x6Composite(_stripBuffer[0], _stripBuffer[0], 
                        StripMargins, ExposureCompensationPercent);
                }
                else
                {
                    // The buffer was emptied between the earlier check and this lock, for example
                    // by a concurrent flush or ClearBuffers, so there is nothing to compose.
                    RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Strip composition failed - discarding {_stripBuffer.Count} buffered image(s): {ex.Message}");
            }

            // This runs after both success and a caught composition exception, so one bad image
            // cannot keep the buffer full forever.
            _stripBuffer.RemoveRange(0, Math.Min(2, _stripBuffer.Count));
        }

        if (composite == null)
        {
            RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
            // Results follow one rule throughout: null means printed or nothing to do, and a
            // string is an error message for the caller.
            return "Strip composition failed";
        }

        _logger($"[QUEUE] Composite created: {composite.Length / 1024}KB");

        // Print the composite WITH LOGIC ID!
        string? result;
        if (!string.IsNullOrEmpty(StripPrinter))
        {
            result = await _printingService.PrintImageAsync(composite, StripPrinter, "strip_2x6");
            
            // Track successful print
            if (result == null)
            {
                // Counters and PrintCompleted change only when PrintImageAsync returns null.
                _stripPrintCount++;
                _logger($"[QUEUE] ? Strip #{_stripPrintCount} printed!");
                RaisePrintCompleted("strip", "4x6");
            }
        }
        else
        {
            _logger($"[WARNING] No printer assigned for strips");
            result = "No printer set for Photo Strips (2x6)";
        }
        
        // Return to standby mode
        RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
        
        return result;
    }

    private async Task<string?> PrintNativeStripAsync(byte[] imageData)
    {
        _logger($"[QUEUE] Native 2x6 strip - direct print (image size: {imageData.Length / 1024}KB)");
        RaiseBufferStatusChanged(isPrinting: true, currentJob: "strip_2x6");

        byte[] composite = _compositor.CreateSingle2x6(imageData, StripMargins, ExposureCompensationPercent);
        string? result;

        if (!string.IsNullOrEmpty(StripPrinter))
        {
            result = await _printingService.PrintImageAsync(composite, StripPrinter, "strip_2x6");
            if (result == null)
            {
                _stripPrintCount++;
                _logger($"[QUEUE] ? Strip #{_stripPrintCount} printed (native 2x6)!");
                RaisePrintCompleted("strip", "4x6");
            }
        }
        else
        {
            _logger($"[WARNING] No printer assigned for strips");
            result = "No printer set for Photo Strips (2x6)";
        }

        RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
        return result;
    }

    // Start or reset the strip timer
    private void StartOrResetStripTimer()
    {
        // With a timeout of 0 or less, no timer is ever created. Partial buffers then print only
        // through FlushBuffersAsync.
        if (StripBufferTimeout <= 0) return; // Timer disabled
        
        lock (_stripLock)
        {
            // Stop existing timer if running
            if (_stripTimer == null)
            {
                // Create new timer
                _stripTimer = new System.Timers.Timer(StripBufferTimeout * 1000);
                // Elapsed runs on a thread-pool thread, and it re-enters ProcessStripAsync through
                // the same empty-array flush path that FlushBuffersAsync uses.
                _stripTimer.Elapsed += async (s, e) => await OnStripTimerElapsed();
                // AutoReset is false, so the timer fires once per start. Each added image restarts
                // the countdown, which means the timeout runs from the last image, not the first.
                // Example: a 30 s timeout with images at t=0 and t=20 auto-prints at t=50.
                _stripTimer.AutoReset = false; // Only fire once per start
            }
            
            _stripTimer.Stop();
            _stripTimerStart = DateTime.Now;
            _stripTimer.Interval = StripBufferTimeout * 1000;
            _stripTimer.Start();
            
            _logger($"[QUEUE] ?? Strip timer started: {StripBufferTimeout}s");
        }
    }
    
    // Stop the strip timer
    private void StopStripTimer()
    {
        lock (_stripLock)
        {
            _stripTimer?.Stop();
        }
    }
    
    /// <summary>
    /// Timer callback - auto-print when buffer timeout occurs
    /// </summary>
    private async Task OnStripTimerElapsed()
    {
        _logger($"[QUEUE] ? Strip timer expired - auto-printing partial buffer");
        // Trigger print with whatever's in the buffer
        await ProcessStripAsync(Array.Empty<byte>());
    }
    
    /// <summary>
    /// Get seconds remaining in strip buffer timer
    /// </summary>
    private int GetStripSecondsRemaining()
    {
        // Enabled turns false once the one-shot timer has fired or been stopped, so the countdown
        // reads 0 instead of a stale value.
        if (StripBufferTimeout <= 0 || _stripTimer == null || !_stripTimer.Enabled)
            return 0;
        
        var elapsed = (DateTime.Now - _stripTimerStart).TotalSeconds;
        // Whole seconds are truncated and clamped at 0. Example: a 30 s timeout with 12.7 s
        // elapsed gives (int)17.3 = 17.
        return Math.Max(0, (int)(StripBufferTimeout - elapsed));
    }

    private async Task<string?> ProcessGridAsync(byte[] imageData)
    {
        if (imageData == null || imageData.Length == 0)
        {
            lock (_gridLock)
            {
                if (_gridBuffer.Count == 0)
                {
                    _logger($"[QUEUE] ? Ignoring empty image data for grid");
                    return null;
                }
            }
        }
        else
        {
            lock (_gridLock)
            {
                _gridBuffer.Add(imageData);
            }
            _logger($"[QUEUE] Grid buffer: {_gridBuffer.Count}/{GridBufferSize} (image size: {imageData.Length / 1024}KB)");
            
            // Start/reset timer when an image is added
            StartOrResetGridTimer();
        }
        
        RaiseBufferStatusChanged(isPrinting: false, currentJob: null);

        lock (_gridLock)
        {
            if (_gridBuffer.Count < GridBufferSize && imageData != null && imageData.Length > 0)
            {
                _logger($"[QUEUE] ? Waiting for {GridBufferSize - _gridBuffer.Count} more image(s) to complete grid");
                
                // Show countdown if timer is active
                if (GridBufferTimeout > 0)
                {
                    var remaining = GetGridSecondsRemaining();
                    _logger($"[QUEUE] ? Auto-print in {remaining} seconds if buffer not filled");
                }
                
                return null;
            }
        }

        StopGridTimer();
        _logger($"[QUEUE] ?? Grid buffer ready - starting composition...");
        
        // Only the exact, case-sensitive value "6x4" selects the 6x4 job. Any other GridPaperSize
        // is named and reported as 6x8.
        RaiseBufferStatusChanged(isPrinting: true, currentJob: GridPaperSize == "6x4" ? "grid_6x4" : "grid_6x8");
        
        // Create grid composite from copy of buffered images
        byte[]? composite = null;
        lock (_gridLock)
        {
            try
            {
                // ToList hands the compositor a copy, so the removal below cannot alter the list it
                // received. Unlike strips, every buffered image is passed on, including a partial
                // set.
                composite = _compositor.CreateGridComposite(_gridBuffer.ToList(), 
                    GridColumns, GridRows, GridMargins, GridPaperSize, ExposureCompensationPercent);
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Grid composition failed - discarding {_gridBuffer.Count} buffered image(s): {ex.Message}");
            }
            
            // The critical reset - must happen whether or not composition succeeded,
            // otherwise the buffer stays stuck. A photo that arrived beyond a full grid stays.
            _gridBuffer.RemoveRange(0, Math.Min(GridBufferSize, _gridBuffer.Count));
        }

        if (composite == null)
        {
            RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
            return "Grid composition failed";
        }
        _logger($"[QUEUE] Grid composite created: {composite.Length / 1024}KB");

        // Print the composite WITH LOGIC ID for proper printer selection!
        string? result;
        if (!string.IsNullOrEmpty(GridPrinter))
        {
            result = await _printingService.PrintImageAsync(composite, GridPrinter, 
                GridPaperSize == "6x4" ? "grid_6x4" : "grid_6x8");
            
            if (result == null)
            {
                _gridPrintCount++;
                _logger($"[QUEUE] ? Grid #{_gridPrintCount} printed!");
                // Paper "6x4" is reported as media "4x6", and everything else as "6x8".
                RaisePrintCompleted("grid", GridPaperSize == "6x4" ? "4x6" : "6x8");
            }
        }
        else
        {
            _logger($"[WARNING] No printer assigned for grid");
            result = "No printer set for Photo Grid";
        }
        
        RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
        
        return result;
    }

    private void StartOrResetGridTimer()
    {
        if (GridBufferTimeout <= 0) return;
        
        lock (_gridLock)
        {
            if (_gridTimer == null)
            {
                _gridTimer = new System.Timers.Timer(GridBufferTimeout * 1000);
                _gridTimer.Elapsed += async (s, e) => await OnGridTimerElapsed();
                _gridTimer.AutoReset = false;
            }
            
            _gridTimer.Stop();
            _gridTimerStart = DateTime.Now;
            _gridTimer.Interval = GridBufferTimeout * 1000;
            _gridTimer.Start();
            
            _logger($"[QUEUE] ? Grid timer started: {GridBufferTimeout}s");
        }
    }
    
    private void StopGridTimer()
    {
        lock (_gridLock)
        {
            _gridTimer?.Stop();
        }
    }
    
    private async Task OnGridTimerElapsed()
    {
        _logger($"[QUEUE] ? Grid timer expired - auto-printing partial buffer");
        await ProcessGridAsync(Array.Empty<byte>());
    }
    
    private int GetGridSecondsRemaining()
    {
        if (GridBufferTimeout <= 0 || _gridTimer == null || !_gridTimer.Enabled)
            return 0;
        
        var elapsed = (DateTime.Now - _gridTimerStart).TotalSeconds;
        return Math.Max(0, (int)(GridBufferTimeout - elapsed));
    }

    // =====================================================================
    // Photo ID classification / printing
    //
    // Logic IDs start with "id_" and embed the print size (e.g. id_only_6x8,
    // id_only_8x6, id_only_4x4...). These are single images printed alone on
    // their own paper size - no buffering, no duplication:
    //   id_*_6x8_* / id_*_8x6_*  -> 6x8 media via "Photo 6x8" printer
    //   id_*_4x4_*               -> 6x4 media via "Standard" printer
    // =====================================================================

    // =================================================================
    // ID print sizing
    // "6x8" / "8x6" -> Themed 6x8 with 6x8 paper (assigned to "Photo 6x8")
    // "4x4"         -> Themed 6x4 with 6x4 paper (assigned to "Standard" printer)
    // =================================================================
    private async Task<string?> ProcessIdPrintAsync(string size, byte[] imageData)
    {
        if (imageData == null || imageData.Length == 0)
        {
            _logger($"[QUEUE] ? Ignoring empty image data for ID print {size}");
            return "Empty image";
        }

        var is4x4 = size == "4x4";
        // 4x4 ID prints share the Standard printer, margins and "standard_6x4" logic id, but they
        // are counted separately in _id44PrintCount.
        var printer = is4x4 ? StandardPrinter : Id68Printer;
        var logicId = is4x4 ? "standard_6x4" : "id_6x8";
        var margins = is4x4 ? StandardMargins : Id68Margins;
        _logger($"[QUEUE] ID print {size} - direct print on {(is4x4 ? "6x4" : "6x8")} paper (image size: {imageData.Length / 1024}KB)");

        // CreateIdPrint now handles the new Themed 6x8 / Standard 6x4 logic
        byte[] composite = _compositor.CreateIdPrint(imageData, size, margins, ExposureCompensationPercent);

        if (!string.IsNullOrEmpty(printer))
        {
            var result = await _printingService.PrintImageAsync(composite, printer, logicId);
            if (result == null)
            {
                if (is4x4) _id44PrintCount++;
                else _id68PrintCount++;

                _logger($"[QUEUE] ? ID print {size} printed!");
                RaisePrintCompleted(is4x4 ? "id44" : "id68", is4x4 ? "4x6" : "6x8");
                // Standby status is raised only after a successful print. No printing-mode status
                // is raised for this route.
                RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
            }
            return result;
        }

        _logger($"[WARNING] No printer assigned for ID print {size} (assign the {(is4x4 ? "Standard" : "Photo 6x8")} printer)");
        return "No printer set for " + (is4x4 ? "Standard (6x4)" : "Photo 6x8");
    }

    private async Task<string?> ProcessStandardAsync(byte[] imageData)
    {
        if (imageData == null || imageData.Length == 0)
        {
            _logger($"[QUEUE] ? Ignoring empty image data for standard print");
            return "Empty image";
        }

        _logger($"[QUEUE] Standard 6x4 - direct print (image size: {imageData.Length / 1024}KB)");

        byte[] composite = _compositor.CreateStandard6x4(imageData, StandardMargins, ExposureCompensationPercent);

        if (!string.IsNullOrEmpty(StandardPrinter))
        {
            var result = await _printingService.PrintImageAsync(composite, StandardPrinter, "standard_6x4");
            if (result == null)
            {
                _standardPrintCount++;
                _logger($"[QUEUE] ? Standard #{_standardPrintCount} printed!");
                RaisePrintCompleted("standard", "4x6");
                RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
            }
            return result;
        }

        _logger($"[WARNING] No printer assigned for standard prints");
        return "No printer set for Standard (6x4)";
    }

    public async Task FlushBuffersAsync()
    {
        _logger($"[QUEUE] Flushing all buffers...");
        
        // Stop timers
        StopStripTimer();
        StopGridTimer();
        
        // Check what's in the strip buffer
        lock (_stripLock)
        {
            if (_stripBuffer.Count > 0)
            {
                _logger($"[QUEUE] Flushing {_stripBuffer.Count} strip image(s)");
            }
        }
        
        // Process strips if any
        await ProcessStripAsync(Array.Empty<byte>());

        // Check what's in the grid buffer
        lock (_gridLock)
        {
            if (_gridBuffer.Count > 0)
            {
                _logger($"[QUEUE] Flushing {_gridBuffer.Count} grid image(s)");
            }
        }

        // Process grid if any
        await ProcessGridAsync(Array.Empty<byte>());
    }

    public void ClearBuffers()
    {
        // Stop timers
        StopStripTimer();
        // Buffered images are dropped without printing, and print counters are left as they are.
        StopGridTimer();
        
        // Clear buffers
        lock (_stripLock)
        {
            _stripBuffer.Clear();
        }

        lock (_gridLock)
        {
            _gridBuffer.Clear();
        }
        
        _logger($"[QUEUE] All buffers cleared");
        RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
    }

    public (int stripCount, int gridCount) GetBufferStatus()
    {
        return (_stripBuffer.Count, _gridBuffer.Count);
    }

    // Helper method to raise BufferStatusChanged event
    private void RaiseBufferStatusChanged(bool isPrinting = false, string? currentJob = null)
    {
        // Handlers run synchronously on the calling thread, which is a timer thread when an
        // auto-print triggers the call. Counts are a snapshot taken at raise time.
        BufferStatusChanged?.Invoke(this, new BufferStatusEventArgs
        {
            StripCount = _stripBuffer.Count,
            StripMax = StripBufferSize,
            GridCount = _gridBuffer.Count,
            GridMax = GridBufferSize,
            IsPrinting = isPrinting,
            CurrentPrintJob = currentJob,
            StripPrintCount = _stripPrintCount,
            GridPrintCount = _gridPrintCount,
            StandardPrintCount = _standardPrintCount,
            Id68PrintCount = _id68PrintCount,
            Id44PrintCount = _id44PrintCount,
            StripSecondsRemaining = GetStripSecondsRemaining(),
            GridSecondsRemaining = GetGridSecondsRemaining()
        });
    }

    // Helper method to raise PrintCompleted event
    private void RaisePrintCompleted(string kind, string media)
    {
        PrintCompleted?.Invoke(this, new PrintCompletedEventArgs
        {
            Kind = kind,
            Media = media
        });
    }

    // Public method to reset print counters
    public void ResetCounters()
    {
        // Only counters are reset; buffers and timers are unaffected.
        _stripPrintCount = 0;
        _gridPrintCount = 0;
        _standardPrintCount = 0;
        _id68PrintCount = 0;
        _id44PrintCount = 0;
        
        _logger($"[QUEUE] Print counters reset");
        RaiseBufferStatusChanged(isPrinting: false, currentJob: null);
    }

    // =================================================================
    // Route classification helpers
    // =================================================================
    private static bool Contains(string token, string logicId)
    {
        return logicId.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    private static bool EqualsConfigured(string configured, string logicId)
    {
        // An empty configured id never matches, so an empty logic id cannot be mistaken for the
        // Strip or Grid route just because that setting was cleared.
        return !string.IsNullOrEmpty(configured) && logicId.Equals(configured, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses an ID-print logic_id into its print size.
    /// Examples: "id_only_6x8" -> "6x8", "id_only_8x6" -> "8x6",
    /// "id_only_4x4" -> "4x4". Returns null when the logic_id is not an
    /// id_-style logic id or carries no known size.
    /// </summary>
    public static string? DetectIdPrintSize(string? logicId)
    {
        if (string.IsNullOrWhiteSpace(logicId)) return null;

        // Spaces, underscores and hyphens are stripped before the prefix test, so "ID-Only 4x4",
        // "id_only_4x4" and "idonly4x4" all become "idonly4x4". Any id whose normalized form
        // starts with "id" is treated as an ID print, not only the "id_" prefix.
        var normalized = logicId.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        if (!normalized.StartsWith("id")) return null;

        // "8x6" is tested before "6x8", so an id carrying both sizes reports "8x6". The caller
        // treats either one as the 6x8 route.
        if (normalized.Contains("8x6")) return "8x6";
        if (normalized.Contains("6x8")) return "6x8";
        if (normalized.Contains("4x4")) return "4x4";

        return null;
    }

    public enum LogicRoute
    {
        Standard,
        Strip,
        Grid,
        Photo6x8,
        Photo4x4
    }
}
