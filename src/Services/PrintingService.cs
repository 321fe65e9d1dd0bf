using System;
using System.Collections.Generic;
using System.IO;
using System.Printing;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace lornenix.Services
{
    /// <summary>
    /// Result of checking a saved print configuration against Windows. Every
    /// field is best-effort: a machine where the printer or the stored ticket
    /// cannot be consulted simply reports fewer details.
    /// </summary>
    public sealed class TicketHealth
    {
        /// <summary>A print configuration for this config name is saved.</summary>
        public bool Exists { get; init; }

        /// <summary>
        /// The saved paper size clearly differs from the size the printer
        /// driver actually prints.
        /// </summary>
        public bool Mismatch { get; init; }

        /// <summary>Paper size recorded in the ticket, e.g. "4×6".</summary>
        public string TicketLabel { get; init; } = "";

        /// <summary>Size the driver reports it will print, when readable.</summary>
        public string PageLabel { get; init; } = "";
    }

    /// <summary>
    /// Prints silently with a print ticket saved per config name as XML under
    /// AppData\IxleraPrintServer\PrintTickets.
    /// </summary>
    public class PrintingService
    {
        private readonly Action<string> _logger;
        private readonly string _settingsFolder;

        // WPF measures in 96 units per inch; PrintTicket media sizes use the same units.
        private const double WpfUnitsPerInch = 96.0;

        private const double DefaultPrintDpi = 300.0;

        public PrintingService(Action<string> logger)
        {
            _logger = logger;
            _settingsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxleraPrintServer",
                "PrintTickets"
            );

            // CreateDirectory does nothing when the folder exists; it runs up front so saving a
            // ticket never meets a missing folder.
            Directory.CreateDirectory(_settingsFolder);
        }

        /// <summary>
        /// Print an image to a queue using the saved per-config ticket.
        /// No dialog is ever shown; Configure is the only place a dialog opens.
        ///
        /// Returns null on success, or a short failure reason.
        /// </summary>
        public async Task<string?> PrintImageAsync(byte[] imageData, string printerName, string configName)
        {
            // Decoding runs off the UI thread; the bitmap comes back frozen so the dispatcher
            // thread can use it.
            var bitmap = await Task.Run(() => CreateBitmapImage(imageData));
            string ticketPath = await Task.Run(() => GetPrintTicketPath(configName));
            bool ticketExists = File.Exists(ticketPath);

            // PrintDialog and DrawingVisual are dispatcher-bound, so the whole print runs
            // synchronously on the UI thread while this task's thread waits.
            return Application.Current.Dispatcher.Invoke<string?>(() =>
            {
                try
                {
                    _logger($"[PRINT] Printing to {printerName} ({configName})...");

                    using var printServer = new LocalPrintServer();
                    PrintQueue printQueue;
                    try
                    {
                        // GetPrintQueue throws for an unknown queue name; any exception here is
                        // reported as printer not found.
                        printQueue = printServer.GetPrintQueue(printerName);
                    }
                    catch
                    {
                        _logger($"[ERROR] Printer not found: {printerName}");
                        return $"Printer not found: {printerName}";
                    }
                    PrintTicket? printTicket = null;

                    if (ticketExists)
                    {
                        // This can be null when the file fails to load; PrintSilent then keeps the
                        // dialog's own default ticket, and the size warning is skipped.
                        printTicket = LoadPrintTicket(ticketPath, printQueue);
                        _logger($"[PRINT] Loaded saved PrintTicket for {configName}");
                        WarnIfDriverIgnoresTicket(printQueue, printTicket, configName);
                    }
                    else
                    {
                        printTicket = printQueue.DefaultPrintTicket;
                        _logger($"[WARNING] No saved print settings for {configName} - using the printer default paper. Click Configure for this print type to choose the right paper.");
                    }

                    PrintSilent(printQueue, printTicket, bitmap, configName);

                    _logger($"[PRINT] Job sent successfully to {printerName}");
                    // null signals success; every failure path returns a reason string instead.
                    return null;
                }
                catch (Exception ex)
                {
                    _logger($"[ERROR] Print failed: {ex.Message}");
                    return $"Print failed: {ex.Message}";
                }
            });
        }

        /// <summary>
        /// Draws the bitmap to fill the printable area of the ticket's paper and sends it without
        /// showing a dialog.
        /// </summary>
        private void PrintSilent(PrintQueue printQueue, PrintTicket? printTicket, BitmapImage bitmap, string jobName)
        {
            var printDialog = new PrintDialog
            {
                PrintQueue = printQueue
            };

            if (printTicket != null)
                printDialog.PrintTicket = printTicket;

            // PrintableArea* reflects the ticket assigned above, so it must be read after that
            // assignment.
            double printableWidth = printDialog.PrintableAreaWidth;
            double printableHeight = printDialog.PrintableAreaHeight;
            // A square page or image counts as portrait.
            bool printLandscape = printableWidth > printableHeight;
            bool imageLandscape = bitmap.PixelWidth > bitmap.PixelHeight;

            _logger($"[PRINT] Page: {printableWidth:F0}x{printableHeight:F0} ({(printLandscape ? "LANDSCAPE" : "PORTRAIT")})");
            _logger($"[PRINT] Image: {bitmap.PixelWidth}x{bitmap.PixelHeight} ({(imageLandscape ? "LANDSCAPE" : "PORTRAIT")})");

            // Match the orientation the driver uses for the selected paper.
            BitmapSource printBitmap = bitmap;
            bool rotated = printLandscape != imageLandscape;
            if (rotated)
            {
                _logger($"[PRINT] ? Orientations differ - pre-rotating image 90� before printing");
                // Rotates 90° clockwise, for example from 1200x1800 to 1800x1200; it is frozen
                // like the source bitmap.
                var rotatedBitmap = new TransformedBitmap(bitmap, new RotateTransform(90));
                rotatedBitmap.Freeze();
                printBitmap = rotatedBitmap;
            }
            else
            {
                _logger($"[PRINT] ? Orientations match - no rotation needed");
            }

            double imageWidth = printBitmap.PixelWidth;
            double imageHeight = printBitmap.PixelHeight;

            // Fill the printable area: scale by the larger factor and centre.
            double scaleX = printableWidth / imageWidth;
            double scaleY = printableHeight / imageHeight;
            // Max covers the whole page and crops the overflow evenly. Example: page 576x384 with
            // image 1800x1000 gives scaleX 0.32 and scaleY 0.384, so scale is 0.384, the image is
            // 691.2x384, and offsetX is -57.6.
            double scale = Math.Max(scaleX, scaleY);
            _logger($"[PRINT] Scale: {scale:F3} (scaleX={scaleX:F3}, scaleY={scaleY:F3})");

            double scaledWidth = imageWidth * scale;
            double scaledHeight = imageHeight * scale;
            double offsetX = (printableWidth - scaledWidth) / 2.0;
            double offsetY = (printableHeight - scaledHeight) / 2.0;

            var printVisual = new DrawingVisual();
            using (DrawingContext dc = printVisual.RenderOpen())
            {
                dc.DrawImage(printBitmap, new Rect(offsetX, offsetY, scaledWidth, scaledHeight));
            }

            // PrintVisual + OS queue spooler handle the actual "send to media".
            printDialog.PrintVisual(printVisual, $"Ixlera - {jobName}");
            _logger($"[PRINT] ? Print job sent (rotated: {rotated})");
        }

        private BitmapImage CreateBitmapImage(byte[] imageData)
        {
            var bitmapImage = new BitmapImage();

            using (var stream = new MemoryStream(imageData))
            {
                bitmapImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed on return; Freeze allows use on another thread.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        public bool SavePrintTicket(PrintTicket ticket, string configName)
        {
            try
            {
                string ticketPath = GetPrintTicketPath(configName);

                // FileMode.Create overwrites any ticket already saved for this config.
                using (var fileStream = new FileStream(ticketPath, FileMode.Create))
                {
                    ticket.SaveTo(fileStream);
                    _logger($"[PRINT] PrintTicket saved for {configName}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Failed to save PrintTicket: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The driver namespace a ticket was saved under, e.g.
        /// "oemdriverpt/DNP_IMAGING_COMPONENT/6.7.0.0/", with the driver name
        /// and version as named groups.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DriverNamespaceRx
            = new System.Text.RegularExpressions.Regex(
                "oemdriverpt/(?<driver>[^/\"]+)/(?<ver>[0-9.]+)/",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// With a queue, the driver namespace is realigned and the file may be rewritten; without
        /// one, the file is parsed as stored. Any failure returns null.
        /// </summary>
        public PrintTicket? LoadPrintTicket(string path, PrintQueue? printQueue = null)
        {
            try
            {
                string xml = File.ReadAllText(path);
                if (printQueue != null)
                {
                    string aligned = AlignDriverNamespace(xml, printQueue, out bool changed);
                    if (changed)
                    {
                        xml = aligned;
                        // Persist the realigned namespace; the saved paper size is kept.
                        try { File.WriteAllText(path, xml); }
                        catch (Exception werr) { _logger($"[WARNING] Could not rewrite {Path.GetFileName(path)}: {werr.Message}"); }
                        _logger($"[PRINT] {Path.GetFileName(path)}: driver namespace updated to the current Windows build (saved paper size kept)");
                    }
                }
                using (var xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                {
                    return new PrintTicket(xmlStream);
                }
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Failed to load PrintTicket: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rewrite the driver namespace of a saved ticket to the one the CURRENT
        /// queue default carries, keeping the saved size. Returns the original
        /// text unchanged when the namespaces already match (the normal case) or
        /// when either side cannot be read.
        /// </summary>
        private string AlignDriverNamespace(string ticketXml, PrintQueue printQueue, out bool changed)
        {
            changed = false;
            // Only the first namespace in the saved ticket decides which driver is realigned.
            var savedNsMatch = DriverNamespaceRx.Match(ticketXml);
            if (!savedNsMatch.Success)
            {
                return ticketXml;
            }

            PrintTicket? defaultTicket = printQueue.DefaultPrintTicket;
            if (defaultTicket == null)
            {
                return ticketXml;
            }
            string defaultXml;
            using (var ms = new MemoryStream())
            {
                defaultTicket.SaveTo(ms);
                defaultXml = Encoding.UTF8.GetString(ms.ToArray());
            }
            var defaultNsMatch = DriverNamespaceRx.Match(defaultXml);
            if (!defaultNsMatch.Success)
            {
                return ticketXml;
            }

            string driver = savedNsMatch.Groups["driver"].Value;
            string currentVersion = defaultNsMatch.Groups["ver"].Value;

            // Only realign namespaces of the SAME driver. If the default ticket
            // belongs to a different driver, the printer behind this queue
            // changed, so the saved ticket is left as it is.
            if (!string.Equals(driver, defaultNsMatch.Groups["driver"].Value, StringComparison.OrdinalIgnoreCase))
            {
                return ticketXml;
            }
            // Versions are compared as exact strings.
            if (savedNsMatch.Groups["ver"].Value == currentVersion)
            {
                return ticketXml;
            }

            changed = true;
            return DriverNamespaceRx.Replace(
                ticketXml,
                m => string.Equals(m.Groups["driver"].Value, driver, StringComparison.OrdinalIgnoreCase)
                    ? $"oemdriverpt/{driver}/{currentVersion}/"
                    : m.Value);
        }

        /// <summary>
        /// Compare a loaded ticket's paper size with the size the driver will
        /// actually print (imageable area) and log a warning on mismatch.
        /// </summary>
        private void WarnIfDriverIgnoresTicket(PrintQueue printQueue, PrintTicket? ticket, string configName)
        {
            try
            {
                if (ticket == null)
                {
                    return;
                }

                string ticketSize = SizeLabel(ticket.PageMediaSize?.Width, ticket.PageMediaSize?.Height);
                // Capabilities are queried for this ticket, so the imageable extent is what the
                // driver will use for the saved settings.
                var capabilities = printQueue.GetPrintCapabilities(ticket);
                PageImageableArea? imageableArea = capabilities.PageImageableArea;
                string pageSize = SizeLabel(imageableArea?.ExtentWidth, imageableArea?.ExtentHeight);
                if (SizesDiffer(ticket.PageMediaSize?.Width, ticket.PageMediaSize?.Height,
                                imageableArea?.ExtentWidth, imageableArea?.ExtentHeight))
                {
                    _logger($"[WARNING] {configName}: saved paper is {ticketSize} but the driver will print {pageSize}. Open Configure for this print type and pick the paper again.");
                }
            }
            catch
            {
                // Best effort - a machine where the capabilities cannot be read
                // simply gets no warning here.
            }
        }

        /// <summary>
        /// Health of the saved print configuration for a config name, checked
        /// against what the printer driver currently reports.
        /// </summary>
        public TicketHealth CheckTicket(string configName, string printerName)
        {
            string ticketPath = GetPrintTicketPath(configName);
            if (!File.Exists(ticketPath))
            {
                return new TicketHealth { Exists = false };
            }

            try
            {
                // The server is created only when a printer name is given; using on a null
                // reference does nothing.
                LocalPrintServer? printServer = null;
                PrintQueue? printQueue = null;
                if (!string.IsNullOrEmpty(printerName))
                {
                    try
                    {
                        printServer = new LocalPrintServer();
                        printQueue = printServer.GetPrintQueue(printerName);
                    }
                    catch
                    {
                        // Without a queue, the ticket loads without realignment and only its own
                        // label is reported.
                        printQueue = null;
                    }
                }

                using (printServer)
                {
                    // Loading with a queue may rewrite the saved file, so this check can update
                    // the ticket on disk.
                    PrintTicket? ticket = LoadPrintTicket(ticketPath, printQueue);
                    if (ticket == null)
                    {
                        return new TicketHealth { Exists = true };
                    }

                    double? ticketW = ticket.PageMediaSize?.Width;
                    double? ticketH = ticket.PageMediaSize?.Height;
                    string ticketLabel = SizeLabel(ticketW, ticketH);

                    if (printQueue == null)
                    {
                        return new TicketHealth { Exists = true, TicketLabel = ticketLabel };
                    }

                    var capabilities = printQueue.GetPrintCapabilities(ticket);
                    PageImageableArea? imageableArea = capabilities.PageImageableArea;
                    string pageLabel = SizeLabel(imageableArea?.ExtentWidth, imageableArea?.ExtentHeight);

                    return new TicketHealth
                    {
                        Exists = true,
                        TicketLabel = ticketLabel,
                        PageLabel = pageLabel,
                        Mismatch = SizesDiffer(ticketW, ticketH, imageableArea?.ExtentWidth, imageableArea?.ExtentHeight)
                    };
                }
            }
            catch (Exception ex)
            {
                _logger($"[WARNING] Could not check print settings for {configName}: {ex.Message}");
                // The file exists, but its details could not be read, so no mismatch is reported.
                return new TicketHealth { Exists = true };
            }
        }

        private static string SizeLabel(double? width, double? height)
        {
            // Missing or non-positive sizes give an empty label. Example: 384x576 units becomes
            // "4×6".
            if (width is null || height is null || width <= 0 || height <= 0) return "";
            // WPF units are 96/inch; round to whole inches for the label.
            return $"{Math.Round(width.Value / WpfUnitsPerInch)}×{Math.Round(height.Value / WpfUnitsPerInch)}";
        }

        private static bool SizesDiffer(double? w1, double? h1, double? w2, double? h2)
        {
            // If any dimension is missing or non-positive, no mismatch is claimed.
            if (w1 is not double a1 || h1 is not double a2 || w2 is not double b1 || h2 is not double b2) return false;
            if (a1 <= 0 || a2 <= 0 || b1 <= 0 || b2 <= 0) return false;
            // WPF units are 96/inch: 0.3 inch tolerance, orientation-agnostic.
            const double tolerance = 0.3 * WpfUnitsPerInch;
            // Short sides and long sides are compared separately, so 4x6 matches 6x4. The
            // tolerance is 28.8 units; ticket 384x576 against extent 576x365 differs by 19 on the
            // short side, which counts as a match.
            return Math.Abs(Math.Min(a1, a2) - Math.Min(b1, b2)) > tolerance
                || Math.Abs(Math.Max(a1, a2) - Math.Max(b1, b2)) > tolerance;
        }

        public bool ConfigurePrinter(string printerName, string configName)
        {
            try
            {
                using (var printServer = new LocalPrintServer())
                {
                    var printQueue = printServer.GetPrintQueue(printerName);
                    var printDialog = new PrintDialog
                    {
                        PrintQueue = printQueue
                    };

                    // ShowDialog returns bool?; only an explicit true saves, so Cancel leaves the
                    // saved ticket untouched.
                    if (printDialog.ShowDialog() == true)
                    {
                        return SavePrintTicket(printDialog.PrintTicket, configName);
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Failed to configure printer: {ex.Message}");
                return false;
            }
        }

        public List<string> GetAvailablePrinters()
        {
            var printers = new List<string>();

            try
            {
                using (var printServer = new LocalPrintServer())
                {
                    foreach (PrintQueue queue in printServer.GetPrintQueues())
                    {
                        printers.Add(queue.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger($"[ERROR] Failed to enumerate printers: {ex.Message}");
            }

            return printers;
        }

        public bool HasSavedPrintTicket(string configName)
        {
            return File.Exists(GetPrintTicketPath(configName));
        }

        // True when the saved ticket for this config has a minor axis of at most 3in, i.e. a 2x6 size.
        public bool SavedTicketUses2x6Media(string configName)
        {
            try
            {
                string ticketPath = GetPrintTicketPath(configName);
                if (!File.Exists(ticketPath))
                {
                    return false;
                }

                PrintTicket? ticket = LoadPrintTicket(ticketPath);
                var size = ticket?.PageMediaSize;
                if (size?.Width is double w && size.Height is double h)
                {
                    // WPF units are 96/inch.
                    return Math.Min(w, h) / WpfUnitsPerInch <= 3.0;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private string GetPrintTicketPath(string configName)
        {
            // configName becomes part of a file name, so it must hold only valid file-name
            // characters; "A" maps to "A_ticket.xml", and configs with equal names share one
            // ticket.
            return Path.Combine(_settingsFolder, $"{configName}_ticket.xml");
        }
    }
}
