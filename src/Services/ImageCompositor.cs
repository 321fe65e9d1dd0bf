using System;
using System.Collections.Generic;
using SkiaSharp;

namespace lornenix.Services
{
    /// <summary>
    /// Handles image composition for various print sizes:
    /// - 2x6 composite: two portrait photos side by side on a 1200x1800 canvas, rotated to 1800x1200 landscape
    /// - 2x6 single: one portrait photo on a native 600x1800 strip
    /// - Grid: photos in a grid on 6x8 (1800x2400) or 6x4 (1800x1200, forced 2x1) paper
    /// - 6x4: single photo filling a 1800x1200 landscape page
    /// - ID prints: 4x4 square on 6x4 paper, or full page on 6x8 paper
    /// </summary>
    public class ImageCompositor
    {
        private readonly Action<string> _logger;
        
        // Print dimensions at 300 DPI
        private static readonly (int Width, int Height) Size4x6 = (1200, 1800);  // 4"x6" portrait
        private static readonly (int Width, int Height) Size6x4 = (1800, 1200);  // 6"x4" landscape
        private static readonly (int Width, int Height) Size6x8 = (1800, 2400);  // 6"x8" portrait
        private static readonly (int Width, int Height) Size2x6 = (600, 1800); // 2"x6" portrait native strip
        private const int DPI = 300;

        public ImageCompositor(Action<string> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The logger is called directly, so it must be non-null. Every public method except
        /// ResizeToFill logs.
        /// </summary>
        private void Log(string message) => _logger(message);

        /// <summary>
        /// Margins are rejected as a set when any side is negative or when a pair leaves no space.
        /// The strict &gt;= keeps at least 1 px of available width and height. Rejected margins are
        /// logged and replaced by a default MarginSettings, so the print still proceeds.
        /// </summary>
        private MarginSettings SanitizeMargins(MarginSettings margins, int canvasWidth, int canvasHeight)
        {
            if (margins.Left < 0 || margins.Right < 0 || margins.Top < 0 || margins.Bottom < 0 ||
                margins.Left + margins.Right >= canvasWidth ||
                margins.Top + margins.Bottom >= canvasHeight)
            {
                Log(
                    $"[COMPOSITOR] !! Invalid margins for {canvasWidth}x{canvasHeight} paper " +
                    $"(T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}) - ignoring margins");
                return new MarginSettings();
            }

            return margins;
        }

        /// <summary>
        /// Create a 2x6 strip composite: both photos are turned to portrait and placed
        /// side by side on a 1200x1800 canvas, which is then rotated 90° CW to 1800x1200.
        /// </summary>
        public byte[] Create2x6Composite(byte[] image1, byte[] image2, MarginSettings? margins = null, double exposureCompensationPercent = 100.0)
        {
            // Margins are checked against the 1200x1800 portrait canvas because the layout is
            // drawn before the rotation. After the 90° CW turn the left margin ends up on the top
            // edge of the 1800x1200 output, the top on the right, the right on the bottom and the
            // bottom on the left.
            margins = SanitizeMargins(margins ?? new MarginSettings(), Size4x6.Width, Size4x6.Height);
            Log("[COMPOSITOR] Creating 2x6 strip composite...");
            Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");

            // SkiaSharp's Decode returns null for bytes it cannot read, and the exposure step then
            // throws, so both inputs must be decodable images.
            using var inputBitmap1 = SKBitmap.Decode(image1);
            using var inputBitmap2 = SKBitmap.Decode(image2);
            // ApplyExposure always returns a new bitmap, even at 100%, so each using here owns and
            // disposes its own copy.
            using var exposedBitmap1 = ApplyExposure(inputBitmap1, exposureCompensationPercent);
            using var exposedBitmap2 = ApplyExposure(inputBitmap2, exposureCompensationPercent);
            
            // Ensure both images are portrait (taller than wide)
            using var portrait1 = EnsurePortraitOrientation(exposedBitmap1);
            // Square photos count as portrait here and are not rotated.
            using var portrait2 = EnsurePortraitOrientation(exposedBitmap2);
            
            // Create 4x6 portrait canvas (1200x1800 at 300DPI)
            // We'll draw to this canvas, then rotate to 6x4 final output
            var info = new SKImageInfo(Size4x6.Width, Size4x6.Height);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            
            canvas.Clear(SKColors.White);
            
            // Apply margins
            int availableWidth = Size4x6.Width - margins.Left - margins.Right;
            int availableHeight = Size4x6.Height - margins.Top - margins.Bottom;
            
            // Each photo takes half the width and the full height, side by side horizontally
            int cellWidth = availableWidth / 2;
            // Example without margins: 1200x1800 splits into two 600x1800 cells. With an odd
            // available width, e.g. Left 25 and Right 0, the cells are 587 wide and the last pixel
            // column stays white.
            int cellHeight = availableHeight;
            
            // Photo 1 in left half
            using var scaled1 = ResizeToFillBitmap(portrait1, cellWidth, cellHeight);
            canvas.DrawBitmap(scaled1, margins.Left, margins.Top);
            
            // Photo 2 in right half
            using var scaled2 = ResizeToFillBitmap(portrait2, cellWidth, cellHeight);
            // Photo 2 starts exactly one cell width after photo 1, so the halves touch with no
            // gutter. After rotation photo 1 fills the top half of the landscape page and photo 2
            // the bottom half.
            canvas.DrawBitmap(scaled2, margins.Left + cellWidth, margins.Top);
            
            // Rotate 90° CW to create 6x4 landscape (1800x1200) output
            using var snapshot = surface.Snapshot();
            // The snapshot is turned into an SKBitmap because RotateBitmap90CW draws from a
            // bitmap.
            using var compositeBitmap = SKBitmap.FromImage(snapshot);
            
            using var rotatedBitmap = RotateBitmap90CW(compositeBitmap);
            
            using var finalImage = SKImage.FromBitmap(rotatedBitmap);
            using var result = finalImage.Encode(SKEncodedImageFormat.Jpeg, 95);
            Log($"[COMPOSITOR] 2x6 composite created successfully (rotated to {rotatedBitmap.Width}x{rotatedBitmap.Height} landscape)");
            return result.ToArray();
        }

        /// <summary>
        /// Create native portrait 2x6 strip canvas (600x1800) with one portrait photo filling the margin area.
        /// </summary>
        public byte[] CreateSingle2x6(byte[] imageData, MarginSettings? margins = null, double exposureCompensationPercent = 100.0)
        {
            // The native strip is never rotated, so Left+Right must stay under 600 and Top+Bottom
            // under 1800.
            margins = SanitizeMargins(margins ?? new MarginSettings(), Size2x6.Width, Size2x6.Height);
            Log("[COMPOSITOR] Creating single 2x6 strip (native 2x6 media)...");
            Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");

            using var inputBitmap = SKBitmap.Decode(imageData);
            using var exposedBitmap = ApplyExposure(inputBitmap, exposureCompensationPercent);
            // Landscape photos are turned 90° CW. Square photos stay as they are and are
            // center-cropped to the strip's 1:3 shape.
            using var portraitBitmap = EnsurePortraitOrientation(exposedBitmap);

            using var surface = SKSurface.Create(new SKImageInfo(Size2x6.Width, Size2x6.Height));
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);

            int availableWidth = Size2x6.Width - margins.Left - margins.Right;
            int availableHeight = Size2x6.Height - margins.Top - margins.Bottom;

            using var resized = ResizeToFillBitmap(portraitBitmap, availableWidth, availableHeight);
            canvas.DrawBitmap(resized, margins.Left, margins.Top);

            using var snapshot = surface.Snapshot();
            using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 95);
            Log($"[COMPOSITOR] Single 2x6 strip created successfully ({Size2x6.Width}x{Size2x6.Height} portrait)");
            return data.ToArray();
        }
        
        /// <summary>
        /// Create grid composite on 6x8 paper, or a 2x1 grid on 6x4 paper
        /// </summary>
        public byte[] CreateGridComposite(List<byte[]> images, int columns = 2, int rows = 2, MarginSettings? margins = null,
                                          string paperSize = "6x8", double exposureCompensationPercent = 100.0)
        {
            (int Width, int Height) canvasSize = paperSize == "6x4" ? Size6x4 : Size6x8;
            // Margins are validated against the chosen paper before columns and rows are
            // overridden. Any paperSize other than exactly "6x4" gives the 6x8 canvas.
            margins = SanitizeMargins(margins ?? new MarginSettings(), canvasSize.Width, canvasSize.Height);
            if (paperSize == "6x4")
            {
                // On 6x4 paper the caller's columns and rows are ignored, and the layout is always
                // two cells side by side.
                columns = 2;
                rows = 1;
            }
            Log($"[COMPOSITOR] Creating {columns}x{rows} grid composite on {paperSize} paper...");
            Log($"[COMPOSITOR] Canvas size: {canvasSize.Width}x{canvasSize.Height}");
            Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");

            // Create canvas with page orientation (portrait for 6x8, landscape for 6x4)
            var info = new SKImageInfo(canvasSize.Width, canvasSize.Height);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            
            // White background
            canvas.Clear(SKColors.White);
            
            // Calculate available space after margins
            int availableWidth = canvasSize.Width - margins.Left - margins.Right;
            int availableHeight = canvasSize.Height - margins.Top - margins.Bottom;
            
            // Calculate cell size for photos
            // 6x4 mode: use 2x1 grid (2 horizontal columns, 1 row)
            int cellWidth = availableWidth / columns;
            // columns and rows divide the available area, so both must be at least 1. Without
            // margins, 6x8 at 2x2 gives 900x1200 cells, and 6x4 forced to 2x1 also gives 900x1200.
            // Pixels left over from the integer division stay white at the right and bottom.
            int cellHeight = availableHeight / rows;
            
            // Cell is portrait when it is taller than wide
            bool pageIsPortrait = cellHeight > cellWidth;
            // A square cell counts as landscape.
            Log($"[COMPOSITOR] Cell size: {cellWidth}x{cellHeight} (portrait: {pageIsPortrait})");
            
            int imageIndex = 0;
            // Cells fill row by row. Images beyond columns×rows are ignored, missing ones leave
            // their cells white, and an empty list gives a blank white page.
            for (int row = 0; row < rows && imageIndex < images.Count; row++)
            {
                for (int col = 0; col < columns && imageIndex < images.Count; col++)
                {
                    using var inputBitmap = SKBitmap.Decode(images[imageIndex]);
                    using var exposedBitmap = ApplyExposure(inputBitmap, exposureCompensationPercent);
                    
                    // Check if image source matches cell orientation
                    bool imageIsPortrait = exposedBitmap.Height > exposedBitmap.Width;
                    
                    // Both branches turn 90° CW. A square source counts as landscape, so it is
                    // rotated into a portrait cell but left as is in a landscape one.
                    SKBitmap oriented;
                    
                    // Rotate image to match cell orientation
                    if (pageIsPortrait && !imageIsPortrait)
                    {
                        // Cell is portrait, but image is landscape - rotate
                        Log($"[COMPOSITOR] Image {imageIndex + 1}: Landscape ? rotating to Portrait");
                        oriented = RotateBitmap90CW(exposedBitmap);
                    }
                    else if (!pageIsPortrait && imageIsPortrait)
                    {
                        // Cell is landscape, but image is portrait - rotate
                        Log($"[COMPOSITOR] Image {imageIndex + 1}: Portrait ? rotating to Landscape");
                        oriented = RotateBitmap90CW(exposedBitmap);
                    }
                    else
                    {
                        // No rotation needed
                        Log($"[COMPOSITOR] Image {imageIndex + 1}: No rotation needed");
                        // Copying gives every branch a bitmap owned by this loop, so oriented can
                        // be disposed unconditionally below.
                        oriented = exposedBitmap.Copy();
                    }
                    
                    // Resize to fill cell
                    using var scaled = ResizeToFillBitmap(oriented, cellWidth, cellHeight);
                    oriented.Dispose();
                    
                    // Each scaled bitmap is exactly cellWidth x cellHeight, so cells placed on
                    // this fixed pitch abut without overlapping.
                    int x = margins.Left + (col * cellWidth);
                    int y = margins.Top + (row * cellHeight);
                    
                    canvas.DrawBitmap(scaled, x, y);
                    
                    imageIndex++;
                }
            }
            
            // Encode to JPEG
            using var snapshot = surface.Snapshot();
            using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 95);
            Log("[COMPOSITOR] Grid composite created successfully");
            return data.ToArray();
        }

        /// <summary>
        /// Create standard 6x4 landscape print (1800x1200px) from a single photo.
        /// Portrait photos are rotated 90° CW; the photo is scaled to fill and center-cropped.
        /// </summary>
        public byte[] CreateStandard6x4(byte[] imageData, MarginSettings? margins = null, double exposureCompensationPercent = 100.0)
        {
            margins = SanitizeMargins(margins ?? new MarginSettings(), Size6x4.Width, Size6x4.Height);
            Log("[COMPOSITOR] ========== CreateStandard6x4 ==========");
            Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");
            
            using var inputBitmap = SKBitmap.Decode(imageData);
            using var exposedBitmap = ApplyExposure(inputBitmap, exposureCompensationPercent);
            Log($"[COMPOSITOR] Input image size: {exposedBitmap.Width}x{exposedBitmap.Height}");
            Log($"[COMPOSITOR] Target page size: {Size6x4.Width}x{Size6x4.Height} (LANDSCAPE)");
            
            int availableWidth = Size6x4.Width - margins.Left - margins.Right;
            int availableHeight = Size6x4.Height - margins.Top - margins.Bottom;
            
            // Check if original is portrait (height > width)
            bool isPortrait = exposedBitmap.Height > exposedBitmap.Width;
            bool isLandscape = exposedBitmap.Width > exposedBitmap.Height;
            Log($"[COMPOSITOR] Image orientation: {(isPortrait ? "PORTRAIT" : isLandscape ? "LANDSCAPE" : "SQUARE")}");
            
            // For 6x4 target (landscape), ALWAYS rotate portrait images to landscape
            SKBitmap oriented;
            // A square photo is neither portrait nor landscape, so it is not rotated and is
            // cropped top and bottom instead.
            if (isPortrait)
            {
                Log("[COMPOSITOR] ? Portrait image detected - ROTATING 90° CW to fit landscape page");
                oriented = RotateBitmap90CW(exposedBitmap);
                Log($"[COMPOSITOR] ? After rotation: {oriented.Width}x{oriented.Height}");
            }
            else
            {
                Log("[COMPOSITOR] ? Landscape/Square image - NO rotation needed");
                oriented = exposedBitmap.Copy();
            }
            
            // Calculate scale factor to fill area (with cropping, no gaps)
            float scaleX = (float)availableWidth / oriented.Width;
            // The larger ratio covers the whole area. Example: 3600x4800 rotates to 4800x3600, and
            // without margins scaleX 0.375 beats scaleY 0.333. That gives 1800x1350, which is
            // cropped 75 px at top and bottom.
            float scaleY = (float)availableHeight / oriented.Height;
            
            // Use larger scale to ensure fill (default behavior)
            float scale = Math.Max(scaleX, scaleY);
            
            Log($"[COMPOSITOR] Scale ratios: X={scaleX:F3}, Y={scaleY:F3}, Using={scale:F3}");
            
            int scaledWidth = (int)(oriented.Width * scale);
            int scaledHeight = (int)(oriented.Height * scale);
            Log($"[COMPOSITOR] Scaled size: {scaledWidth}x{scaledHeight}");
            
            // scaledBitmap and oriented are not under using, so each is disposed by hand once
            // drawn.
            var scaledBitmap = new SKBitmap(scaledWidth, scaledHeight, false);
            oriented.ScalePixels(scaledBitmap, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            oriented.Dispose();
            
            // Calculate crop offset to center the image
            int offsetX = (scaledWidth - availableWidth) / 2;
            // Half the overflow is cut from each side; with an odd overflow the extra pixel comes
            // off the far side.
            int offsetY = (scaledHeight - availableHeight) / 2;
            Log($"[COMPOSITOR] Crop offset: X={offsetX}, Y={offsetY}");
            
            using var surface = SKSurface.Create(new SKImageInfo(Size6x4.Width, Size6x4.Height));
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            
            // Draw with crop offset applied, clipped to the margin area so the overflow is cut
            canvas.ClipRect(SKRect.Create(margins.Left, margins.Top, availableWidth, availableHeight));
            canvas.DrawBitmap(scaledBitmap, margins.Left - offsetX, margins.Top - offsetY);
            scaledBitmap.Dispose();
            
            using var snapshot = surface.Snapshot();
            using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 95);
            
            Log($"[COMPOSITOR] ? Standard 6x4 DONE: {Size6x4.Width}x{Size6x4.Height}px (was rotated: {isPortrait})");
            Log($"[COMPOSITOR] =====================================");
            return data.ToArray();
        }
        
        /// <summary>
        /// Create ID print with single image (crop to fit):
        /// "4x4" gives a centered square on 6x4 paper, any other size fills 6x8 paper
        /// </summary>
        public byte[] CreateIdPrint(byte[] imageData, string size, MarginSettings? margins = null, double exposureCompensationPercent = 100.0)
        {
            margins ??= new MarginSettings();
            Log($"[COMPOSITOR] ========== CreateIdPrint {size} ==========");
            Log($"[COMPOSITOR] Margins: T={margins.Top}, B={margins.Bottom}, L={margins.Left}, R={margins.Right}");
            
            using var inputBitmap = SKBitmap.Decode(imageData);
            using var exposedBitmap = ApplyExposure(inputBitmap, exposureCompensationPercent);
            Log($"[COMPOSITOR] Input image size: {exposedBitmap.Width}x{exposedBitmap.Height}");
            
            // Only the exact string "4x4" selects the square on 6x4 paper; every other size fills
            // a 6x8 page.
            bool is4x4 = size == "4x4";
            (int Width, int Height) canvasSize = is4x4 ? Size6x4 : Size6x8;
            // Margins can only be checked once the paper is known, hence the late sanitizing.
            margins = SanitizeMargins(margins, canvasSize.Width, canvasSize.Height);
            
            Log($"[COMPOSITOR] Canvas: {canvasSize.Width}x{canvasSize.Height} (page-orientation locked)");
            
            int availableWidth = canvasSize.Width - margins.Left - margins.Right;
            int availableHeight = canvasSize.Height - margins.Top - margins.Bottom;
            
            using var surface = SKSurface.Create(new SKImageInfo(canvasSize.Width, canvasSize.Height));
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            
            if (is4x4)
            {
                // For 4x4: size image to fit margin area with Math.Min
                int imgSize = Math.Min(Math.Min(availableWidth, availableHeight), 1200);
                // The square is the smaller side of the margin area, capped at 1200 px (4 inches
                // at 300 DPI) and centered. Without margins this gives 1200x1200 at (300, 0).
                int imgX = margins.Left + (availableWidth - imgSize) / 2;
                int imgY = margins.Top + (availableHeight - imgSize) / 2;
                
                // The photo is not rotated; whatever its orientation, it is center-cropped to 1:1.
                var resized = ResizeToFillBitmap(exposedBitmap, imgSize, imgSize);
                canvas.DrawBitmap(resized, imgX, imgY);
                resized.Dispose();
                Log($"[COMPOSITOR] 4x4 square: {imgSize}x{imgSize} at ({imgX},{imgY}) on {canvasSize.Width}x{canvasSize.Height}");
            }
            else
            {
                // 6x8 portrait page: ensure oriented image
                bool isPortraitPage = canvasSize.Height > canvasSize.Width;
                // The 6x8 page is taller than wide, so the photo is turned portrait here.
                var oriented = isPortraitPage ? EnsurePortraitOrientation(exposedBitmap) : EnsureLandscapeOrientation(exposedBitmap);
                Log($"[COMPOSITOR] Canvas is {(isPortraitPage ? "PORTRAIT" : "LANDSCAPE")}, oriented image: {oriented.Width}x{oriented.Height}");
                
                // Resize to fit margin area
                var scaled = ResizeToFillBitmap(oriented, availableWidth, availableHeight);
                canvas.DrawBitmap(scaled, margins.Left, margins.Top);
                scaled.Dispose();
                oriented.Dispose();
            }
            
            using var snapshot = surface.Snapshot();
            using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 95);
            
            Log($"[COMPOSITOR] ? ID print {size} DONE: {canvasSize.Width}x{canvasSize.Height}px");
            Log($"[COMPOSITOR] =====================================");
            return data.ToArray();
        }

        /// <summary>
        /// Rotate bitmap 90° clockwise
        /// </summary>
        private SKBitmap RotateBitmap90CW(SKBitmap original)
        {
            // After 90° CW rotation: dimensions swap (X↔Y), pixels rotate clockwise
            var rotated = new SKBitmap(original.Height, original.Width, false);
            // The new bitmap has swapped sizes. Translating by the new width and then turning 90°
            // maps source point (x, y) to (newWidth − y, x). The source's left edge becomes the
            // top edge, so a 4000x3000 source yields 3000x4000. The caller owns the result and the
            // original is left untouched.
            using var canvas = new SKCanvas(rotated);
            
            // Translate to right edge
            canvas.Translate(rotated.Width, 0);
            // Rotate 90° CW
            canvas.RotateDegrees(90);
            // Draw original
            canvas.DrawBitmap(original, 0, 0);
            
            return rotated;
        }

        /// <summary>
        /// Rotate bitmap 90° counter-clockwise
        /// </summary>
        private SKBitmap RotateBitmap90CCW(SKBitmap original)
        {
            // For 90° CCW rotation: dimensions become swapped (Height becomes Width, Width becomes Height)
            // We create a bitmap with swapped dimensions
            var rotated = new SKBitmap(original.Height, original.Width, false);
            using var canvas = new SKCanvas(rotated);
            
            // Translate the canvas so that the rotated image fits perfectly
            // After 90° CCW rotation, the top-left corner of the original will be at bottom-left
            // So we need to translate by the original height to move content to the right position
            canvas.Translate(0, rotated.Height);
            canvas.RotateDegrees(-90);
            
            // Draw the original image - after translation and rotation it will fit perfectly
            canvas.DrawBitmap(original, 0, 0);
            
            return rotated;
        }

        /// <summary>
        /// Ensure image is portrait orientation (height > width)
        /// </summary>
        private SKBitmap EnsurePortraitOrientation(SKBitmap original)
        {
            // If original is landscape (width > height), rotate it to portrait
            if (original.Width > original.Height)
            {
                // A new bitmap is always returned for the caller to dispose, including the
                // unrotated copy of square images.
                return RotateBitmap90CW(original);
            }
            return original.Copy();
        }

        /// <summary>
        /// Ensure image is landscape orientation (width > height)
        /// </summary>
        private SKBitmap EnsureLandscapeOrientation(SKBitmap original)
        {
            // If original is portrait (height > width), rotate it to landscape
            if (original.Height > original.Width)
            {
                return RotateBitmap90CW(original);
            }
            return original.Copy();
        }
        
        /// <summary>
        /// Resize bitmap to exact dimensions with cropping (CSS object-fit: cover behavior)
        /// Scales to fill the target area completely, cutting off excess beyond box
        /// Never stretches - uses symmetric cropping from center
        /// </summary>
        private SKBitmap ResizeToFillBitmap(SKBitmap original, int targetWidth, int targetHeight)
        {
            // Calculate scale to fill (cover) - use larger ratio so image fills entire target
            float scaleX = (float)targetWidth / original.Width;
            // Example: a 4000x3000 source into a 900x1200 cell gives scaleX 0.225 and scaleY 0.4.
            // Scaling by 0.4 gives 1600x1200, and 350 px are cut from each side. Smaller sources
            // are enlarged. The original is not disposed, and the caller owns the result.
            float scaleY = (float)targetHeight / original.Height;
            
            // Use the larger ratio to ensure image fills entire cell (never scale smaller than cell)
            float scale = Math.Max(scaleX, scaleY);
            
            // Calculate enlarged (uncropped) dimensions
            int scaledWidth = (int)(original.Width * scale);
            int scaledHeight = (int)(original.Height * scale);
            
            // Create enlarged bitmap (intermediate result, will be cropped)
            var scaledBitmap = new SKBitmap(scaledWidth, scaledHeight, false);
            original.ScalePixels(scaledBitmap, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            
            // Calculate crop offsets to center the image
            int xOffset = (scaledWidth - targetWidth) / 2;
            int yOffset = (scaledHeight - targetHeight) / 2;
            
            // Create final bitmap at exact target size
            var result = new SKBitmap(targetWidth, targetHeight, false);
            
            // Drawing at negative offsets lets the target bitmap's own bounds do the cropping.
            using (var canvas = new SKCanvas(result))
            {
                // Draw scaled bitmap at negative offsets to clip at canvas bounds
                // This automatically crops the excess beyond target box
                canvas.DrawBitmap(scaledBitmap, -xOffset, -yOffset);
                scaledBitmap.Dispose();
                
                return result;
            }
        }
        
        /// <summary>
        /// Apply exposure compensation to a bitmap.
        /// 100 = neutral, less than 100 = darker, greater than 100 = brighter.
        /// </summary>
        private SKBitmap ApplyExposure(SKBitmap original, double exposureCompensationPercent)
        {
            // Gain is the percent over 100, held to 0.25–3.0. For example, 150 gives 1.5, 10 gives
            // 0.25 and 500 gives 3.0.
            float gain = (float)Math.Clamp(exposureCompensationPercent / 100.0, 0.25, 3.0);
            // Within 0.001 of 1 the colors are left alone. A copy is still returned, so callers
            // always dispose a separate bitmap.
            if (Math.Abs(gain - 1.0f) < 0.001f)
                return original.Copy();

            // The log shows the requested percent, not the clamped gain.
            Log($"[COMPOSITOR] Applying exposure compensation: {exposureCompensationPercent:F0}%");
            var adjusted = new SKBitmap(original.Width, original.Height, original.ColorType, original.AlphaType);
            using var canvas = new SKCanvas(adjusted);
            // Red, green and blue are multiplied by gain with no offset, and alpha passes through
            // unchanged.
            using var paint = new SKPaint
            {
                ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                {
                    gain, 0, 0, 0, 0,
                    0, gain, 0, 0, 0,
                    0, 0, gain, 0, 0,
                    0, 0, 0, 1, 0
                })
            };
            canvas.DrawBitmap(original, 0, 0, paint);
            return adjusted;
        }
        
        /// <summary>
        /// Resize bitmap to fit within the given bounds, keeping its aspect ratio
        /// </summary>
        private SKBitmap ResizeToFit(SKBitmap original, int maxWidth, int maxHeight)
        {
            // The smaller ratio keeps the whole image inside the bounds, so one side may fall
            // short. For example, 4000x3000 into 1200x1200 gives 1200x900. The caller owns the
            // result.
            float scaleX = (float)maxWidth / original.Width;
            float scaleY = (float)maxHeight / original.Height;
            float scale = Math.Min(scaleX, scaleY);
            
            int newWidth = (int)(original.Width * scale);
            int newHeight = (int)(original.Height * scale);
            
            var resized = new SKBitmap(newWidth, newHeight, false);
            original.ScalePixels(resized, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            
            return resized;
        }
        
        /// <summary>
        /// Helper to resize image bytes to specific dimensions
        /// </summary>
        public byte[] ResizeToFill(byte[] imageData, int targetWidth, int targetHeight)
        {
            // This is the same cover-and-center-crop as ResizeToFillBitmap, but it returns JPEG
            // bytes. Undecodable input makes Decode return null, and reading its Width then
            // throws.
            using var inputBitmap = SKBitmap.Decode(imageData);
            
            // Calculate scale to fill
            float scaleX = (float)targetWidth / inputBitmap.Width;
            float scaleY = (float)targetHeight / inputBitmap.Height;
            float scale = Math.Max(scaleX, scaleY);
            
            int scaledWidth = (int)(inputBitmap.Width * scale);
            int scaledHeight = (int)(inputBitmap.Height * scale);
            
            var scaled = new SKBitmap(scaledWidth, scaledHeight, false);
            inputBitmap.ScalePixels(scaled, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            
            // Crop center
            int cropX = (scaledWidth - targetWidth) / 2;
            int cropY = (scaledHeight - targetHeight) / 2;
            
            using var surface = SKSurface.Create(new SKImageInfo(targetWidth, targetHeight));
            surface.Canvas.DrawBitmap(scaled, -cropX, -cropY);
            scaled.Dispose();
            
            using var snapshot = surface.Snapshot();
            using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 95);
            return data.ToArray();
        }
    }
}
