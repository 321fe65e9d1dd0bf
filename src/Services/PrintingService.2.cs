using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace lornenix.Services;

/// <summary>
/// Direct printing service using native Windows printing APIs.
/// Provides full PrintTicket support for DPI, orientation, and driver settings.
/// </summary>
public class PrintingService
{
    private readonly Action<string> _logger;
    private readonly string _settingsFolder;
    private const double WpfUnitsPerInch = 96.0;
    private const double DefaultPrintDpi = 300.0;

    public PrintingService(Action<string> logger)
    {
        _logger = logger;
        // One PrintTicket XML file per configuration name is kept under the user's roaming
        // application data.
        _settingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxleraPrintServer",
            "PrintTickets"
        );
        // CreateDirectory does nothing if the folder already exists, so later saves can assume it
        // is there.
        Directory.CreateDirectory(_settingsFolder);
    }

    /// <summary>
    /// Print an image directly to the specified printer.
    /// Uses native Windows printing engine for proper PrintTicket support.
    /// </summary>
    public async Task PrintImageAsync(byte[] imageData, string printerName, string configName)
    {
        // Prepare the image and ticket path off the UI thread
        var bitmap = await Task.Run(() => CreateBitmapImage(imageData));
        // File existence is checked once here. If loading later fails, printing still goes ahead
        // with the dialog's own ticket.
        var ticketPath = await Task.Run(() => GetPrintTicketPath(configName));
        var ticketExists = File.Exists(ticketPath);
        
        // Invoke is synchronous, so awaiting this method waits until the job has been handed to
        // the queue or the failure logged.
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                _logger($"[PRINT] Printing to {printerName} ({configName})...");
                
                // Find the print queue
                using var printServer = new LocalPrintServer();
                PrintQueue printQueue;
                
                try
                {
                    // An unknown printer name throws here; the job is dropped after logging.
                    printQueue = printServer.GetPrintQueue(printerName);
                }
                catch
                {
                    _logger($"[ERROR] Printer not found: {printerName}");
                    return;
                }
                
                // Load saved PrintTicket if it exists
                PrintTicket? printTicket = null;
                if (ticketExists)
                {
                    // LoadPrintTicket returns null when the file cannot be read. PrintSilent then
                    // keeps the PrintDialog's own ticket.
                    printTicket = LoadPrintTicket(ticketPath);
                    _logger($"[PRINT] Loaded saved PrintTicket for {configName}");
                }
                else
                {
                    printTicket = printQueue.DefaultPrintTicket;
                    _logger($"[PRINT] Using default PrintTicket");
                }
                
                // Print silently (no dialog)
                PrintSilent(printQueue, printTicket, bitmap, configName);
                
                _logger($"[PRINT] Job sent successfully to {printerName}");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the returned task completes normally even when
                // nothing printed.
                _logger($"[ERROR] Print failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Print without showing print dialog (silent print).
    /// </summary>
    private void PrintSilent(PrintQueue printQueue, PrintTicket? printTicket, BitmapImage bitmap, string jobName)
    {
        // This dialog is never shown; it only carries the queue and ticket to PrintVisual.
        var printDialog = new System.Windows.Controls.PrintDialog
        {
            PrintQueue = printQueue
        };

        if (printTicket != null)
        {
            printDialog.PrintTicket = printTicket;
        }

        // Get printer's printable area
        double printableWidth = printDialog.PrintableAreaWidth;
        // The printable area comes from the ticket just applied, in WPF units of 1/96 inch.
        double printableHeight = printDialog.PrintableAreaHeight;
        
        // Check orientation mismatch
        bool pageIsLandscape = printableWidth > printableHeight;
        // A square image counts as portrait here.
        bool imageIsLandscape = bitmap.PixelWidth > bitmap.PixelHeight;
        
        _logger($"[PRINT] Page: {printableWidth:F0}x{printableHeight:F0} ({(pageIsLandscape ? "LANDSCAPE" : "PORTRAIT")})");
        _logger($"[PRINT] Image: {bitmap.PixelWidth}x{bitmap.PixelHeight} ({(imageIsLandscape ? "LANDSCAPE" : "PORTRAIT")})");
        
        // Check if we need rotation
        bool needsRotation = pageIsLandscape != imageIsLandscape;
        
        // Determine rotated dimensions if needed
        double imageWidth = bitmap.PixelWidth;
        double imageHeight = bitmap.PixelHeight;
        double rotationAngle = 0;
        
        if (needsRotation)
        {
            _logger($"[PRINT] ⚠ Orientations differ - will rotate image 90°");
            imageWidth = bitmap.PixelHeight;
            // After a quarter turn the image's footprint on the page has swapped sides, so the
            // scale is computed on those.
            imageHeight = bitmap.PixelWidth;
            rotationAngle = 90; // Rotate clockwise
        }
        else
        {
            _logger($"[PRINT] ✓ Orientations match - no rotation needed");
        }
        
        // Calculate scale to fill printable area
        double scaleX = printableWidth / imageWidth;
        double scaleY = printableHeight / imageHeight;
        // For example, an 1800x1200 image on a 576x384 printable area gives scale 0.32 on both
        // axes.
        double scale = Math.Max(scaleX, scaleY); // Fill the entire area
        
        _logger($"[PRINT] Scale: {scale:F3} (scaleX={scaleX:F3}, scaleY={scaleY:F3})");
        
        // Calculate centering offsets
        double scaledWidth = imageWidth * scale;
        double scaledHeight = imageHeight * scale;
        double offsetX = (printableWidth - scaledWidth) / 2;
        // These go negative when the scaled image overhangs, which keeps the overhang equal on
        // both sides.
        double offsetY = (printableHeight - scaledHeight) / 2;
        
        // Create drawing with scaling, rotation, and centering
        var drawingVisual = new DrawingVisual();
        using (var drawingContext = drawingVisual.RenderOpen())
        {
            if (needsRotation)
            {
                // Rotate around center, then translate to final position
                drawingContext.PushTransform(new TranslateTransform(offsetX + scaledWidth / 2, offsetY + scaledHeight / 2));
                // Transforms apply to the drawing in reverse order of pushing: scale first, then
                // the turn about the origin, then the move to the target centre.
                drawingContext.PushTransform(new RotateTransform(rotationAngle));
                drawingContext.PushTransform(new ScaleTransform(scale, scale));
                // The image is centred on the origin, so the rotation turns it about its own
                // middle.
                drawingContext.DrawImage(bitmap, new Rect(-bitmap.PixelWidth / 2.0, -bitmap.PixelHeight / 2.0, bitmap.PixelWidth, bitmap.PixelHeight));
            }
            else
            {
                drawingContext.PushTransform(new TranslateTransform(offsetX, offsetY));
                drawingContext.PushTransform(new ScaleTransform(scale, scale));
                drawingContext.DrawImage(bitmap, new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            }
        }

        // Print directly (no confirmation dialog)
        printDialog.PrintVisual(drawingVisual, "Ixlera - " + jobName);
        _logger($"[PRINT] ✓ Print job sent (rotated: {needsRotation})");
    }

    /// <summary>
    /// Create BitmapImage from byte array for printing.
    /// </summary>
    private BitmapImage CreateBitmapImage(byte[] imageData)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(imageData))
        {
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, which lets the MemoryStream be
            // disposed right after.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing lets a bitmap built on a worker thread be used on the UI thread during
            // printing.
            bitmap.Freeze();
        }
        return bitmap;
    }

    /// <summary>
    /// Save a PrintTicket to file for later use.
    /// </summary>
    public bool SavePrintTicket(PrintTicket ticket, string configName)
    {
        try
        {
            var path = GetPrintTicketPath(configName);
            // FileMode.Create overwrites any earlier ticket for this configuration.
            using (var stream = new FileStream(path, FileMode.Create))
            {
                ticket.SaveTo(stream);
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
    /// Load a saved PrintTicket from file.
    /// </summary>
    public PrintTicket? LoadPrintTicket(string path)
    {
        try
        {
            using (var stream = new FileStream(path, FileMode.Open))
            {
                // A missing file or unreadable XML ends in the catch below and yields null.
                return new PrintTicket(stream);
            }
        }
        catch (Exception ex)
        {
            _logger($"[ERROR] Failed to load PrintTicket: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Show print dialog to configure printer settings (DPI, etc).
    /// Returns true once the user confirms and the PrintTicket is saved, false otherwise.
    /// </summary>
    public bool ConfigurePrinter(string printerName, string configName)
    {
        try
        {
            using (var printServer = new LocalPrintServer())
            {
                var printQueue = printServer.GetPrintQueue(printerName);
                var printDialog = new System.Windows.Controls.PrintDialog
                {
                    PrintQueue = printQueue
                };

                // ShowDialog returns bool?, so a cancel or a closed window (false or null) saves
                // nothing.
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

    /// <summary>
    /// Get list of available printers from Windows print system.
    /// </summary>
    public List<string> GetAvailablePrinters()
    {
        var printers = new List<string>();
        try
        {
            using (var printServer = new LocalPrintServer())
            {
                foreach (var queue in printServer.GetPrintQueues())
                {
                    // If enumeration fails partway through, the names gathered so far are still
                    // returned.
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

    /// <summary>
    /// Check if PrintTicket exists for a configuration.
    /// </summary>
    public bool HasSavedPrintTicket(string configName)
    {
        return File.Exists(GetPrintTicketPath(configName));
    }

    /// <summary>
    /// Get path to saved PrintTicket for a configuration.
    /// </summary>
    private string GetPrintTicketPath(string configName)
    {
        // The configuration name goes straight into the file name: "strip" gives
        // "strip_ticket.xml".
        return Path.Combine(_settingsFolder, $"{configName}_ticket.xml");
    }
}
