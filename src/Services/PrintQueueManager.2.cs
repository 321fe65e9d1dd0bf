/*
 * Routes incoming images by logic ID into one of three print paths. Strip and grid images collect
 * in lock-guarded buffers until a target count is reached; ImageCompositor then composes them and
 * PrintingService prints the result. Standard images are processed and printed one at a time. A
 * buffered path can also start a one-shot timer that calls its Process method again with an empty
 * array, which prints whatever partial buffer exists, and FlushBuffersAsync uses the same
 * empty-array trigger. Every state change raises BufferStatusChanged with buffer counts, print
 * totals and seconds left on each timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace lornenix.Services
{
    public class PrintQueueManager
    {
        private readonly Action<string> _logger;
        private readonly ImageCompositor _compositor;
        private readonly PrintingService _printingService;
        
        // Buffer settings
        public int StripBufferSize { get; set; } = 2;
        /// <summary>
        /// Number of images that triggers a grid print; all buffered images go to the compositor
        /// together with GridColumns and GridRows, so with the defaults 4 images are passed
        /// alongside 2 columns and 2 rows.
        /// </summary>
        public int GridBufferSize { get; set; } = 4;
        public int GridColumns { get; set; } = 2;
        public int GridRows { get; set; } = 2;
        /// <summary>
        /// Also picks the job name: exactly "6x4" yields grid_6x4, and any other value, including
        /// the default, yields grid_6x8.
        /// </summary>
        public string GridPaperSize { get; set; } = "6x8";
        
        // Margin settings per buffer type
        public MarginSettings StripMargins { get; set; } = new MarginSettings();
        public MarginSettings GridMargins { get; set; } = new MarginSettings();
        public MarginSettings StandardMargins { get; set; } = new MarginSettings();

        // Exposure compensation percent
        public double ExposureCompensationPercent { get; set; } = 100.0;
        
        // Auto-print timeout (0 = disabled)
        public int StripBufferTimeout { get; set; } = 0; // seconds
        /// <summary>
        /// Converted to milliseconds when a timer starts, so 30 becomes an interval of 30000; zero
        /// or negative values keep the timer from ever being started.
        /// </summary>
        public int GridBufferTimeout { get; set; } = 0;  // seconds
        /// <summary>
        /// Created on the first buffered image when a timeout is set and reused afterwards;
        /// AutoReset is false, so it fires once per start.
        /// </summary>
        private System.Timers.Timer? _stripTimer;
        private System.Timers.Timer? _gridTimer;
        /// <summary>
        /// Time the strip timer was last started, used only to compute the seconds left for logs
        /// and status events.
        /// </summary>
        private DateTime _stripTimerStart;
        private DateTime _gridTimerStart;
        
        // Printer assignments
        public string? StripPrinter { get; set; }
        public string? GridPrinter { get; set; }
        public string? StandardPrinter { get; set; }
        
        // Logic identifiers
        public string StripLogicId { get; set; } = "strip_2x6";
        /// <summary>
        /// These IDs only gate matching in ProcessImageAsync: an empty StripLogicId or GridLogicId
        /// disables that path, so its images fall through to the next test.
        /// </summary>
        public string GridLogicId { get; set; } = "grid_6x8";
        /// <summary>
        /// Only written to the log; the standard path is the fallback for anything the strip and
        /// grid tests reject.
        /// </summary>
        public string StandardLogicId { get; set; } = "standard_6x4";
        
        // Buffers
        private readonly List<byte[]> _stripBuffer = new();
        /// <summary>
        /// Each buffer has its own lock, so strip and grid images can be added and composed without
        /// waiting on each other.
        /// </summary>
        private readonly List<byte[]> _gridBuffer = new();
        
        // Locks
        private readonly object _stripLock = new();
        private readonly object _gridLock = new();

        // Event for UI updates
        public event EventHandler<BufferStatusEventArgs>? BufferStatusChanged;

        // Print counters
        private int _stripPrintCount = 0;
        /// <summary>
        /// Incremented only after PrintImageAsync returns, so a print that throws is not counted;
        /// sent in every status event and zeroed by ResetCounters.
        /// </summary>
        private int _gridPrintCount = 0;
        private int _standardPrintCount = 0;

        public PrintQueueManager(System.Action<string> logger, ImageCompositor compositor, PrintingService printingService)
        {
            _logger = logger;
            _compositor = compositor;
            _printingService = printingService;
        }

        /// <summary>
        /// Strip is tested first, so an ID with both strip-like and grid-like text, such as
        /// "strip_6x8", goes to the strip path. Substrings also match: "photo_6x8" fails every
        /// strip test and selects the grid path. A null logicId becomes an empty string and falls
        /// through to standard.
        /// </summary>
        public async Task ProcessImageAsync(string logicId, byte[] imageData)
        {
            // Trim and normalize logicId
            logicId = logicId?.Trim() ?? "";
            
            _logger($"[QUEUE] Processing image for logic: '{logicId}'");
            _logger($"[QUEUE] Configured IDs - Strip: '{StripLogicId}', Grid: '{GridLogicId}', Standard: '{StandardLogicId}'");
            
            // More flexible matching: exact match or contains
            if (!string.IsNullOrEmpty(StripLogicId) && 
                (logicId.Equals(StripLogicId, StringComparison.OrdinalIgnoreCase) || 
                 logicId.Contains("strip", StringComparison.OrdinalIgnoreCase) ||
                 logicId.Contains("2x6", StringComparison.OrdinalIgnoreCase)))
            {
                _logger($"[QUEUE] ? Matched STRIP logic");
                await ProcessStripAsync(imageData);
            }
            else if (!string.IsNullOrEmpty(GridLogicId) && 
                     (logicId.Equals(GridLogicId, StringComparison.OrdinalIgnoreCase) ||
                      logicId.Contains("grid", StringComparison.OrdinalIgnoreCase) ||
                      logicId.Contains("6x8", StringComparison.OrdinalIgnoreCase)))
            {
                _logger($"[QUEUE] ? Matched GRID logic");
                await ProcessGridAsync(imageData);
            }
            else
            {
                _logger($"[QUEUE] ? Using STANDARD (pass-through) logic");
                await ProcessStandardAsync(imageData);
            }
        }

        /// <summary>
        /// Serves two kinds of caller: a real image is appended and restarts the timer, while an
        /// empty array from timer expiry or flush adds nothing and forces a print of what is
        /// buffered. An empty call on an empty buffer returns before any event is raised.
        /// </summary>
        private async Task ProcessStripAsync(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                lock (_stripLock)
                {
                    if (_stripBuffer.Count == 0)
                    {
                        _logger("[QUEUE] ? Ignoring empty image data for strip");
                        return;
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
                
                // Start or reset timer on new image
                StartOrResetStripTimer();
            }

            RaiseBufferStatusChanged();

            lock (_stripLock)
            {
                // The wait applies only to real images; an empty-array call skips it, which is how
                // a partial buffer gets printed. With StripBufferSize 2, the first image leaves a
                // count of 1 and returns here, and the second goes on to composition.
                if (_stripBuffer.Count < StripBufferSize && imageData != null && imageData.Length > 0)
                {
                    _logger($"[QUEUE] ? Waiting for {StripBufferSize - _stripBuffer.Count} more image(s) to complete strip");
                    if (StripBufferTimeout > 0)
                    {
                        var remaining = GetStripSecondsRemaining();
                        _logger($"[QUEUE] ? Auto-print in {remaining} seconds if buffer not filled");
                    }
                    return;
                }
            }

            // Stop timer if printing
            StopStripTimer();

            _logger($"[QUEUE] ?? Strip buffer ready - starting composition...");
            // Raised with isPrinting true before composing so listeners see the busy state; the
            // raise after printing reports it as false again.
            RaiseBufferStatusChanged(isPrinting: true, currentJob: "strip_2x6");

            // Create composite
            byte[] composite;
            lock (_stripLock)
            {
                // Only the first two buffered images are used even when StripBufferSize is larger.
                // A count of zero means the buffer was emptied after the earlier check, so the
                // method only republishes status and stops.
                if (_stripBuffer.Count >= 2)
                {
                    composite = _compositor.Create2x6Composite(_stripBuffer[0], _stripBuffer[1], StripMargins, ExposureCompensationPercent);
                }
                else if (_stripBuffer.Count == 1)
                {
                    // Single image - duplicate for both slots
                    composite = _compositor.Create2x6Composite(_stripBuffer[0], _stripBuffer[0], StripMargins, ExposureCompensationPercent);
                }
                else
                {
                    RaiseBufferStatusChanged();
                    return;
                }
                
                // Remove the composed images; any extra ones wait for a later strip
                _stripBuffer.RemoveRange(0, Math.Min(2, _stripBuffer.Count));
            }

            _logger($"[QUEUE] Composite created: {composite.Length / 1024}KB");

            // Print
            if (!string.IsNullOrEmpty(StripPrinter))
            {
                // Awaited outside the lock, so new images can be buffered while this composite
                // prints. Without a printer the composite is dropped after the warning, and the
                // images it used have already been removed.
                await _printingService.PrintImageAsync(composite, StripPrinter, "strip_2x6");
                _stripPrintCount++;
                _logger($"[QUEUE] ? Strip #{_stripPrintCount} printed!");
            }
            else
            {
                _logger($"[WARNING] No printer assigned for strips");
            }

            RaiseBufferStatusChanged();
        }

        /// <summary>
        /// Each new image pushes the deadline out again, so the auto-print fires StripBufferTimeout
        /// seconds after the last image, not the first. Interval is reassigned on every call, so a
        /// changed timeout applies at the next image.
        /// </summary>
        private void StartOrResetStripTimer()
        {
            if (StripBufferTimeout <= 0)
                return;

            lock (_stripLock)
            {
                if (_stripTimer == null)
                {
                    _stripTimer = new System.Timers.Timer(StripBufferTimeout * 1000);
                    // The handler is attached only when the timer is created, so reusing the timer
                    // does not stack handlers.
                    _stripTimer.Elapsed += async (s, e) => await OnStripTimerElapsed();
                    _stripTimer.AutoReset = false;
                }

                _stripTimer.Stop();
                _stripTimerStart = DateTime.Now;
                _stripTimer.Interval = StripBufferTimeout * 1000;
                _stripTimer.Start();
                _logger($"[QUEUE] ? Strip timer started: {StripBufferTimeout}s");
            }
        }

        private void StopStripTimer()
        {
            lock (_stripLock)
            {
                _stripTimer?.Stop();
            }
        }

        /// <summary>
        /// Passing an empty array selects the force-print branch of ProcessStripAsync.
        /// </summary>
        private async Task OnStripTimerElapsed()
        {
            _logger($"[QUEUE] ? Strip timer expired - auto-printing partial buffer");
            try
            {
                await ProcessStripAsync(Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                // Runs on a timer thread with no caller to catch it
                _logger($"[ERROR] Strip auto-print failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns whole seconds truncated toward zero and never below zero: a 30 s timeout with
        /// 12.7 s elapsed gives 17. A stopped or never-created timer reports 0.
        /// </summary>
        private int GetStripSecondsRemaining()
        {
            if (StripBufferTimeout <= 0 || _stripTimer == null || !_stripTimer.Enabled)
                return 0;
            
            var elapsed = (DateTime.Now - _stripTimerStart).TotalSeconds;
            return Math.Max(0, (int)(StripBufferTimeout - elapsed));
        }

        /// <summary>
        /// Same buffer, timer and empty-array force-print handling as the strip path, but every
        /// buffered image goes to the compositor and the whole buffer is cleared, so a forced print
        /// holding 3 of 4 images sends a list of 3.
        /// </summary>
        private async Task ProcessGridAsync(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                lock (_gridLock)
                {
                    if (_gridBuffer.Count == 0)
                    {
                        _logger("[QUEUE] ? Ignoring empty image data for grid");
                        return;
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
                
                // Start or reset timer on new image
                StartOrResetGridTimer();
            }

            RaiseBufferStatusChanged();

            lock (_gridLock)
            {
                if (_gridBuffer.Count < GridBufferSize && imageData != null && imageData.Length > 0)
                {
                    _logger($"[QUEUE] ? Waiting for {GridBufferSize - _gridBuffer.Count} more image(s) to complete grid");
                    if (GridBufferTimeout > 0)
                    {
                        var remaining = GetGridSecondsRemaining();
                        _logger($"[QUEUE] ? Auto-print in {remaining} seconds if buffer not filled");
                    }
                    return;
                }
            }

            // Stop timer if printing
            StopGridTimer();

            _logger($"[QUEUE] ?? Grid buffer ready - starting composition...");
            // "6x4" gives the job name grid_6x4 and anything else gives grid_6x8; the print call
            // below makes the same choice.
            RaiseBufferStatusChanged(isPrinting: true, currentJob: GridPaperSize == "6x4" ? "grid_6x4" : "grid_6x8");

            // Create composite with exposure compensation
            byte[] composite;
            lock (_gridLock)
            {
                // ToList hands the compositor a new list, not the buffer that Clear empties on the
                // next line.
                composite = _compositor.CreateGridComposite(_gridBuffer.ToList(), GridColumns, GridRows, GridMargins, GridPaperSize, ExposureCompensationPercent);
                _gridBuffer.Clear();
            }

            _logger($"[QUEUE] Grid composite created: {composite.Length / 1024}KB");

            // Print
            if (!string.IsNullOrEmpty(GridPrinter))
            {
                await _printingService.PrintImageAsync(composite, GridPrinter, GridPaperSize == "6x4" ? "grid_6x4" : "grid_6x8");
                _gridPrintCount++;
                _logger($"[QUEUE] ? Grid #{_gridPrintCount} printed!");
            }
            else
            {
                _logger($"[WARNING] No printer assigned for grid");
            }

            RaiseBufferStatusChanged();
        }

        /// <summary>
        /// Mirrors the strip timer: created on first use, one-shot, and restarted with the current
        /// GridBufferTimeout each time a grid image is added.
        /// </summary>
        private void StartOrResetGridTimer()
        {
            if (GridBufferTimeout <= 0)
                return;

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

        /// <summary>
        /// The empty array makes ProcessGridAsync print the partial grid buffer.
        /// </summary>
        private async Task OnGridTimerElapsed()
        {
            _logger($"[QUEUE] ? Grid timer expired - auto-printing partial buffer");
            try
            {
                await ProcessGridAsync(Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                // Runs on a timer thread with no caller to catch it
                _logger($"[ERROR] Grid auto-print failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Same truncation as the strip version: a 60 s timeout with 59.2 s elapsed reports 0.
        /// </summary>
        private int GetGridSecondsRemaining()
        {
            if (GridBufferTimeout <= 0 || _gridTimer == null || !_gridTimer.Enabled)
                return 0;
            
            var elapsed = (DateTime.Now - _gridTimerStart).TotalSeconds;
            return Math.Max(0, (int)(GridBufferTimeout - elapsed));
        }

        /// <summary>
        /// Unbuffered path: each non-empty image goes through CreateStandard6x4 and is printed at
        /// once, with no timer. The image is still processed when no standard printer is assigned,
        /// and the result is dropped after the warning.
        /// </summary>
        private async Task ProcessStandardAsync(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                _logger("[QUEUE] ? Ignoring empty image data for standard print");
                return;
            }

            _logger($"[QUEUE] Standard 6x4 - direct print (image size: {imageData.Length / 1024}KB)");
            
            var processedImage = _compositor.CreateStandard6x4(imageData, StandardMargins, ExposureCompensationPercent);
            
            if (!string.IsNullOrEmpty(StandardPrinter))
            {
                await _printingService.PrintImageAsync(processedImage, StandardPrinter, "standard_6x4");
                _standardPrintCount++;
                _logger($"[QUEUE] ? Standard #{_standardPrintCount} printed!");
                RaiseBufferStatusChanged(false, null); 
            }
            else
            {
                _logger($"[WARNING] No printer assigned for standard prints");
            }
        }

        /// <summary>
        /// Stops both timers, then sends an empty array through each buffered path, strip first and
        /// grid second, so partial buffers print and empty ones are skipped with an ignore log. The
        /// lock blocks only read counts for logging; the images are consumed inside the Process
        /// methods.
        /// </summary>
        public async Task FlushBuffersAsync()
        {
            _logger("[QUEUE] Flushing all buffers...");
            
            // Stop timers
            StopStripTimer();
            StopGridTimer();
            
            // Flush strip
            lock (_stripLock)
            {
                if (_stripBuffer.Count > 0)
                {
                    _logger($"[QUEUE] Flushing {_stripBuffer.Count} strip image(s)");
                }
            }
            await ProcessStripAsync(Array.Empty<byte>());
            
            // Flush grid
            lock (_gridLock)
            {
                if (_gridBuffer.Count > 0)
                {
                    _logger($"[QUEUE] Flushing {_gridBuffer.Count} grid image(s)");
                }
            }
            await ProcessGridAsync(Array.Empty<byte>());
        }

        /// <summary>
        /// Discards buffered images without printing them. The timers are stopped first, and the
        /// print counters are left unchanged.
        /// </summary>
        public void ClearBuffers()
        {
            // Stop timers
            StopStripTimer();
            StopGridTimer();
            
            lock (_stripLock)
            {
                _stripBuffer.Clear();
            }
            lock (_gridLock)
            {
                _gridBuffer.Clear();
            }
            _logger("[QUEUE] All buffers cleared");
            RaiseBufferStatusChanged();
        }

        /// <summary>
        /// Current buffered image counts as a (strip, grid) pair.
        /// </summary>
        public (int strip, int grid) GetBufferStatus()
        {
            return (_stripBuffer.Count, _gridBuffer.Count);
        }

        /// <summary>
        /// Builds a full snapshot on every call, including seconds left on both timers, so
        /// listeners never have to merge partial updates. Handlers run synchronously on the calling
        /// thread, which can be a timer thread when an auto-print fires.
        /// </summary>
        private void RaiseBufferStatusChanged(bool isPrinting = false, string? currentJob = null)
        {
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
                StripSecondsRemaining = GetStripSecondsRemaining(),
                GridSecondsRemaining = GetGridSecondsRemaining()
            });
        }

        /// <summary>
        /// Zeros only the three print totals; buffers and timers are unaffected.
        /// </summary>
        public void ResetCounters()
        {
            _stripPrintCount = 0;
            _gridPrintCount = 0;
            _standardPrintCount = 0;
            _logger("[QUEUE] Print counters reset");
            RaiseBufferStatusChanged();
        }
    }
}
