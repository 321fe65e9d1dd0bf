using SkiaSharp;

namespace lornenix.Services;

/// <summary>
/// Image composition for Booth Mode photo strips and grids.
/// Creates 2x6 strips, grid composites and standard prints for photo booth printing.
/// Uses 300 DPI for print-ready quality.
/// </summary>
public class ImageCompositor
{
    /// <summary>
    /// Every Log call goes through this delegate, so the caller decides where compositor messages
    /// end up.
    /// </summary>
    private readonly Action<string> _logger;
    
    // Standard photo sizes at 300 DPI (print quality)
    private static readonly (int Width, int Height) Size4x6 = (1200, 1800);  // 4x6 at 300 DPI
    /// <summary>
    /// Used both for single landscape prints and for the two-up side-by-side grid, so both share
    /// one page size: 6 × 300 by 4 × 300 pixels.
    /// </summary>
    private static readonly (int Width, int Height) Size6x4 = (1800, 1200);  // 6x4 at 300 DPI LANDSCAPE
    private static readonly (int Width, int Height) Size6x8 = (1800, 2400); // 6x8 at 300 DPI portrait
    
    // DPI - 300 for print quality
    private const int DPI = 300;
    
    public ImageCompositor(Action<string> logger)
    {
        _logger = logger;
    }
    
    private void Log(string message) => _logger(message);
    
    /// <summary>
    /// Create a 2x6 photo strip from two images.
    /// Output: 4" x 6" with two 2" x 6" images side by side (1200x1800 at 300 DPI)
    /// </summary>
    public byte[] Create2x6Composite(
        byte[] image1, 
        byte[] image2,
        MarginSettings? margins = null,
        double exposureCompensationPercent = 100.0)
    {
        // Without margins the MarginSettings defaults apply, so the margin fields read below
        // always come from an instance.
        margins ??= new MarginSettings();
        
        Log("[COMPOSITOR] Creating 2x6 strip composite...");
        Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");
        
        // SKBitmap.Decode returns null for data it cannot read, and the first use below then
        // throws; nothing in this method catches it.
        using var bitmap1 = SKBitmap.Decode(image1);
        using var bitmap2 = SKBitmap.Decode(image2);
        // ApplyExposure always returns a new bitmap, even at 100%, so the decoded and adjusted
        // bitmaps are each disposed on their own.
        using var adjusted1 = ApplyExposure(bitmap1, exposureCompensationPercent);
        using var adjusted2 = ApplyExposure(bitmap2, exposureCompensationPercent);
        
        // Rotate images if they are in landscape mode (width > height)
        // This ensures portrait orientation for the 2x6 strip
        var portrait1 = EnsurePortraitOrientation(adjusted1);
        // These are new bitmaps owned here and are not under using; they are disposed by hand once
        // both halves are drawn.
        var portrait2 = EnsurePortraitOrientation(adjusted2);
        
        // 4x6 paper at 300 DPI
        var (pageWidth, pageHeight) = Size4x6;
        
        using var surface = SKSurface.Create(new SKImageInfo(pageWidth, pageHeight));
        var canvas = surface.Canvas;
        
        // White background
        canvas.Clear(SKColors.White);
        
        // Calculate usable area after margins
        int usableWidth = pageWidth - margins.Left - margins.Right;
        // With margins of 30 on every side, the usable area is 1140 x 1740.
        int usableHeight = pageHeight - margins.Top - margins.Bottom;
        
        // Each image gets half the usable width
        int imageWidth = usableWidth / 2;
        // With that example each slot is 570 x 1740. Integer division drops an odd pixel, leaving
        // it white at the right edge.
        int imageHeight = usableHeight;
        
        // Resize portrait images to fill their region (center crop to fit)
        using var resized1 = ResizeToFillBitmap(portrait1, imageWidth, imageHeight);
        // Left half of the strip, at the top-left margin corner.
        canvas.DrawBitmap(resized1, margins.Left, margins.Top);
        
        using var resized2 = ResizeToFillBitmap(portrait2, imageWidth, imageHeight);
        // The right half starts exactly where the left ends, so there is no gutter between the two
        // photos.
        canvas.DrawBitmap(resized2, margins.Left + imageWidth, margins.Top);
        
        // Clean up portrait bitmaps
        portrait1.Dispose();
        portrait2.Dispose();
        
        using var finalImage = surface.Snapshot();
        // The page is painted white before drawing, so JPEG output at quality 95 loses no
        // transparency.
        using var data = finalImage.Encode(SKEncodedImageFormat.Jpeg, 95);
        
        Log("[COMPOSITOR] 2x6 composite created successfully");
        return data.ToArray();
    }
    
    /// <summary>
    /// Create a 2x2 grid composite for 6"x8" paper, or 2 images side by side on 6"x4" paper.
    /// Images are rotated to match the orientation of their grid cells.
    /// </summary>
    public byte[] CreateGridComposite(
        List<byte[]> images, 
        int columns = 2,
        int rows = 2,
        MarginSettings? margins = null,
        string paperSize = "6x8",
        double exposureCompensationPercent = 100.0)
    {
        margins ??= new MarginSettings();
        
        // Determine page size based on paper size
        (int pageWidth, int pageHeight) = paperSize == "6x4" ? Size6x4 : Size6x8;
        
        // For 6x4 paper, use 2 columns 1 row (2 images side by side)
        // For 6x8 paper, use 2 columns 2 rows (4 images grid)
        if (paperSize == "6x4")
        {
            // For 6x4 this always wins over the columns and rows the caller passed.
            columns = 2;
            rows = 1;
        }
        
        Log($"[COMPOSITOR] Creating {columns}x{rows} grid composite on {paperSize} paper...");
        Log($"[COMPOSITOR] Canvas size: {pageWidth}x{pageHeight}");
        Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");
        
        using var surface = SKSurface.Create(new SKImageInfo(pageWidth, pageHeight));
        var canvas = surface.Canvas;
        
        // White background
        canvas.Clear(SKColors.White);
        
        // Calculate usable area after margins
        int usableWidth = pageWidth - margins.Left - margins.Right;
        int usableHeight = pageHeight - margins.Top - margins.Bottom;
        
        // Cell orientation decides how images are rotated
        int cellWidth = usableWidth / columns;
        int cellHeight = usableHeight / rows;
        // With zero margins both papers give 900x1200 cells: the 2x2 grid on 1800x2400 and the 2x1
        // grid on 1800x1200. A square cell counts as landscape.
        bool isCellPortrait = cellHeight > cellWidth;
        Log($"[COMPOSITOR] Cell size: {cellWidth}x{cellHeight} (portrait: {isCellPortrait})");
        
        // Draw each image in its grid cell with auto-rotation
        for (int i = 0; i < images.Count && i < columns * rows; i++)
        {
            // Cells fill row by row. Images beyond columns × rows are skipped, and cells without
            // an image stay white.
            int row = i / columns;
            int col = i % columns;
            
            // Calculate cell position
            int cellX = margins.Left + (col * cellWidth);
            int cellY = margins.Top + (row * cellHeight);
            
            // Decode and apply exposure
            using var bitmap = SKBitmap.Decode(images[i]);
            using var adjustedImage = ApplyExposure(bitmap, exposureCompensationPercent);
            
            // Rotate images whose orientation differs from the cell
            bool isImagePortrait = adjustedImage.Height > adjustedImage.Width;

            SKBitmap imageToDraw;
            // A square image counts as landscape here, so it is turned in a portrait cell.
            if (isCellPortrait && !isImagePortrait)
            {
                Log($"[COMPOSITOR] Image {i + 1}: Landscape ? rotating to Portrait");
                imageToDraw = RotateBitmap90CW(adjustedImage);
            }
            else if (!isCellPortrait && isImagePortrait)
            {
                Log($"[COMPOSITOR] Image {i + 1}: Portrait ? rotating to Landscape");
                // A 90° turn in either direction swaps width and height, so both mismatches use
                // the same clockwise turn.
                imageToDraw = RotateBitmap90CW(adjustedImage);
            }
            else
            {
                Log($"[COMPOSITOR] Image {i + 1}: No rotation needed");
                // Copying keeps ownership the same in every branch, so imageToDraw can be disposed
                // without checks.
                imageToDraw = adjustedImage.Copy();
            }
            
            using var resized = ResizeToFillBitmap(imageToDraw, cellWidth, cellHeight);
            // The resized bitmap is separate from imageToDraw, so imageToDraw can be released
            // before drawing.
            imageToDraw.Dispose();
            
            // Draw at calculated position
            canvas.DrawBitmap(resized, cellX, cellY);
        }
        
        using var finalImage = surface.Snapshot();
        using var data = finalImage.Encode(SKEncodedImageFormat.Jpeg, 95);
        
        Log("[COMPOSITOR] Grid composite created successfully");
        return data.ToArray();
    }

    /// <summary>
    /// Create a standard 6"x4" photo (1800x1200 pixels at 300 DPI).
    /// Always LANDSCAPE orientation - portrait images are auto-rotated.
    /// </summary>
    public byte[] CreateStandard6x4(byte[] imageData, MarginSettings? margins = null, double exposureCompensationPercent = 100.0)
    {
        margins ??= new MarginSettings();
        
        Log($"[COMPOSITOR] ========== CreateStandard6x4 ==========");
        Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");
        
        using var originalBitmap = SKBitmap.Decode(imageData);
        using var adjustedBitmap = ApplyExposure(originalBitmap, exposureCompensationPercent);
        
        Log($"[COMPOSITOR] Input image size: {adjustedBitmap.Width}x{adjustedBitmap.Height}");
        Log($"[COMPOSITOR] Target page size: {Size6x4.Width}x{Size6x4.Height} (LANDSCAPE)");
        
        // Calculate usable area after margins
        int usableWidth = Size6x4.Width - margins.Left - margins.Right;
        int usableHeight = Size6x4.Height - margins.Top - margins.Bottom;
        
        // Check if source image is portrait
        bool isPortrait = adjustedBitmap.Height > adjustedBitmap.Width;
        // A square image is neither portrait nor landscape and goes through unrotated.
        bool isLandscape = adjustedBitmap.Width > adjustedBitmap.Height;
        
        Log($"[COMPOSITOR] Image orientation: {(isPortrait ? "PORTRAIT" : (isLandscape ? "LANDSCAPE" : "SQUARE"))}");
        
        // CRITICAL: Rotate portrait images 90° CW to fit landscape paper
        SKBitmap processedBitmap;
        if (isPortrait)
        {
            Log($"[COMPOSITOR] ✓ Portrait image detected - ROTATING 90° CW to fit landscape page");
            processedBitmap = RotateBitmap90CW(adjustedBitmap);
            Log($"[COMPOSITOR] ✓ After rotation: {processedBitmap.Width}x{processedBitmap.Height}");
        }
        else
        {
            Log($"[COMPOSITOR] ✓ Landscape/Square image - NO rotation needed");
            // Copying gives processedBitmap one owner in both branches; it is disposed after
            // scaling.
            processedBitmap = adjustedBitmap.Copy();
        }
        // Scale image to COVER usable area (crop excess if needed)
        // Use the larger of the two scales to fill the entire area
        float scaleX = (float)usableWidth / processedBitmap.Width;
        float scaleY = (float)usableHeight / processedBitmap.Height;
        // For example, a 3000x4000 image turns to 4000x3000. With 1800x1200 usable, scaleX = 0.45
        // and scaleY = 0.4, so 0.45 gives 1800x1350.
        float scale = Math.Max(scaleX, scaleY); // Fill entire area
        
        Log($"[COMPOSITOR] Scale ratios: X={scaleX:F3}, Y={scaleY:F3}, Using={scale:F3}");
        
        int scaledWidth = (int)(processedBitmap.Width * scale);
        int scaledHeight = (int)(processedBitmap.Height * scale);
        
        Log($"[COMPOSITOR] Scaled size: {scaledWidth}x{scaledHeight}");
        
        using var scaledBitmap = new SKBitmap(scaledWidth, scaledHeight);
        processedBitmap.ScalePixels(scaledBitmap, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        processedBitmap.Dispose(); // Done with rotated copy
        
        // Center the image in the usable area (crop will be auto-applied)
        int offsetX = (scaledWidth - usableWidth) / 2;
        // In that example offsetY = 75, so 75 pixels are cut from the top and from the bottom.
        int offsetY = (scaledHeight - usableHeight) / 2;
        Log($"[COMPOSITOR] Crop offset: X={offsetX}, Y={offsetY}");
        
        using var surface = SKSurface.Create(new SKImageInfo(Size6x4.Width, Size6x4.Height));
        var canvas = surface.Canvas;
        
        // White background
        canvas.Clear(SKColors.White);
        
        // Draw scaled image with margin offset AND crop offset
        // Offset to center if image is larger than usable area
        canvas.DrawBitmap(scaledBitmap, margins.Left - offsetX, margins.Top - offsetY);

        using var finalImage = surface.Snapshot();
        using var data = finalImage.Encode(SKEncodedImageFormat.Jpeg, 95);
        
        Log($"[COMPOSITOR] ✓ Standard 6x4 DONE: {Size6x4.Width}x{Size6x4.Height}px (was rotated: {isPortrait})");
        Log($"[COMPOSITOR] =====================================");
        return data.ToArray();
    }
    
    /// <summary>
    /// Rotate a bitmap 90° clockwise.
    /// </summary>
    private SKBitmap RotateBitmap90CW(SKBitmap original)
    {
        // After 90° rotation: width and height swap
        var rotated = new SKBitmap(original.Height, original.Width, false);
        
        using var canvas = new SKCanvas(rotated);
        // Rotate 90° CW: move origin to top-right, then rotate
        canvas.Translate(rotated.Width, 0);
        canvas.RotateDegrees(90);
        // Together with the translate and rotate, a source pixel (x, y) lands at (rotated.Width −
        // y, x), which fills the swapped canvas exactly.
        canvas.DrawBitmap(original, 0, 0);
        
        return rotated;
    }
    
    /// <summary>
    /// Rotate a bitmap 90° counter-clockwise.
    /// </summary>
    private SKBitmap RotateBitmap90CCW(SKBitmap original)
    {
        // After 90° rotation: width and height swap
        var rotated = new SKBitmap(original.Height, original.Width, false);
        
        using var canvas = new SKCanvas(rotated);
        // Rotate 90° CCW: move origin to bottom-left, then rotate
        canvas.Translate(0, rotated.Height);
        canvas.RotateDegrees(-90);
        // Together with the translate and rotate, a source pixel (x, y) lands at (y,
        // rotated.Height − x).
        canvas.DrawBitmap(original, 0, 0);
        
        return rotated;
    }
    
    /// <summary>
    /// Rotate bitmap to ensure portrait orientation (width <= height).
    /// Rotates 90° clockwise if landscape.
    /// </summary>
    private SKBitmap EnsurePortraitOrientation(SKBitmap original)
    {
        // Rotate if landscape
        SKBitmap portrait;
        // A square image counts as portrait and is copied, not turned. Either way the caller gets
        // a new bitmap to dispose.
        if (original.Width > original.Height)
        {
            portrait = RotateBitmap90CW(original);
        }
        else
        {
            portrait = original.Copy();
        }
        
        return portrait;
    }
    
    /// <summary>
    /// Rotate bitmap to ensure landscape orientation (height <= width).
    /// Rotates 90° clockwise if portrait.
    /// </summary>
    private SKBitmap EnsureLandscapeOrientation(SKBitmap original)
    {
        // A square image counts as landscape and is copied. Either way the result is a new bitmap
        // the caller owns.
        if (original.Height > original.Width)
        {
            return RotateBitmap90CW(original);
        }
        return original.Copy();
    }
    
    /// <summary>
    /// Resize image to fill target dimensions (may crop edges/corners to fit).
    /// For strips: maintains aspect ratio to avoid distortion, filling the slot.
    /// </summary>
    private SKBitmap ResizeToFillBitmap(SKBitmap original, int targetWidth, int targetHeight)
    {
        // Calculate scale needed to cover the target area (fill entire cell)
        float scaleX = (float)targetWidth / original.Width;
        float scaleY = (float)targetHeight / original.Height;
        // For example, 3000x4000 into a 570x1740 slot gives scaleX 0.19 and scaleY 0.435. Using
        // 0.435 gives 1305x1740.
        float scale = Math.Max(scaleX, scaleY); // Use larger scale to fill entirely
        
        // Scaled dimensions (may exceed target, will be cropped)
        int scaledWidth = (int)(original.Width * scale);
        int scaledHeight = (int)(original.Height * scale);
        
        var scaledBitmap = new SKBitmap(scaledWidth, scaledHeight, false);
        original.ScalePixels(scaledBitmap, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        
        // Create output at target size and center-crop the scaled image
        int cropX = (scaledWidth - targetWidth) / 2;
        // In that example cropX = 367 and cropY = 0, so equal strips are cut from the left and the
        // right.
        int cropY = (scaledHeight - targetHeight) / 2;
        
        var croppedBitmap = new SKBitmap(targetWidth, targetHeight, false);
        using var croppedCanvas = new SKCanvas(croppedBitmap);
        // Drawing at negative offsets pushes the excess off both edges, so the centre of the
        // scaled image fills the target.
        croppedCanvas.DrawBitmap(scaledBitmap, -cropX, -cropY);
        scaledBitmap.Dispose();
        
        // The caller owns the returned bitmap and must dispose it.
        return croppedBitmap;
    }

    /// <summary>
    /// Apply exposure compensation to an image.
    /// 100% = neutral (no change), lower than 100% = darker, higher than 100% = brighter.
    /// This lightens/darkens pixels without removing shadows.
    /// </summary>
    private SKBitmap ApplyExposure(SKBitmap original, double exposureCompensationPercent)
    {
        // The percent becomes a multiplier held between 0.25 and 3.0. For example, 150% gives 1.5,
        // and 10% is raised to 0.25.
        var exposureMultiplier = (float)Math.Clamp(exposureCompensationPercent / 100.0, 0.25, 3.0);
        // At neutral a plain copy is returned, so callers always get a separate bitmap they can
        // dispose.
        if (Math.Abs(exposureMultiplier - 1f) < 0.001f)
        {
            return original.Copy();
        }
        
        Log($"[COMPOSITOR] Applying exposure compensation: {exposureCompensationPercent:F0}%");
        
        // Same color type and alpha type as the source, so the output matches the input format.
        var adjusted = new SKBitmap(original.Width, original.Height, original.ColorType, original.AlphaType);
        using var canvas = new SKCanvas(adjusted);
        using var paint = new SKPaint
        {
            ColorFilter = SKColorFilter.CreateColorMatrix(new[]
            {
                exposureMultiplier, 0, 0, 0, 0,
                0, exposureMultiplier, 0, 0, 0,
                0, 0, exposureMultiplier, 0, 0,
                0, 0, 0, 1, 0
            })
        };

        // The matrix scales red, green and blue by the multiplier and leaves alpha as it is.
        // Channels pushed past full brightness clip at white.
        canvas.DrawBitmap(original, 0, 0, paint);
        return adjusted;
    }

    /// <summary>
    /// Resize image to fit within bounds while maintaining aspect ratio.
    /// </summary>
    private SKBitmap ResizeToFit(SKBitmap original, int maxWidth, int maxHeight)
    {
        float scaleX = (float)maxWidth / original.Width;
        float scaleY = (float)maxHeight / original.Height;
        // Unlike the fill variants, the smaller scale is used. The whole image fits, and one side
        // may end up short of its bound.
        float scale = Math.Min(scaleX, scaleY);
        
        int newWidth = (int)(original.Width * scale);
        int newHeight = (int)(original.Height * scale);
        
        var resized = new SKBitmap(newWidth, newHeight, false);
        original.ScalePixels(resized, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        
        return resized;
    }
    
    /// <summary>
    /// Resize an image to exact dimensions (legacy - use ResizeToFillBitmap for new code).
    /// </summary>
    public byte[] ResizeToFill(byte[] imageData, int targetWidth, int targetHeight)
    {
        using var original = SKBitmap.Decode(imageData);
        
        // Calculate scale to fill
        float scaleX = (float)targetWidth / original.Width;
        float scaleY = (float)targetHeight / original.Height;
        // Same cover-and-centre-crop rule as ResizeToFillBitmap, but this one decodes the input
        // and returns JPEG bytes.
        float scale = Math.Max(scaleX, scaleY);
        
        int scaledWidth = (int)(original.Width * scale);
        int scaledHeight = (int)(original.Height * scale);
        
        using var scaledBitmap = new SKBitmap(scaledWidth, scaledHeight);
        original.ScalePixels(scaledBitmap, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        
        // Crop to target size
        int cropX = (scaledWidth - targetWidth) / 2;
        int cropY = (scaledHeight - targetHeight) / 2;
        
        using var surface = SKSurface.Create(new SKImageInfo(targetWidth, targetHeight));
        var canvas = surface.Canvas;
        canvas.DrawBitmap(scaledBitmap, -cropX, -cropY);
        
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
        
        return data.ToArray();
    }
}
