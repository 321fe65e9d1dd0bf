/*
 * Converts lengths typed as text into whole pixel counts at a fixed 300 DPI, and formats pixel
 * counts back into a unit-suffixed string. Both methods use the same per-unit scale constants, so
 * a value parsed and then formatted in the same unit comes back up to pixel rounding.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace lornenix.Services;

public static class UnitConverter
{
    public const double Dpi = 300d;
    private const double MmPerInch = 25.4;
    /// <summary>
    /// 300 / 25.4 is about 11.81 px per mm, so "10mm" becomes 118 px.
    /// </summary>
    private const double PixelsPerMm = Dpi / MmPerInch;
    private const double PixelsPerCm = PixelsPerMm * 10;
    private const double PixelsPerInch = Dpi;

    /// <summary>
    /// A sign and a comma or dot decimal are allowed, but forms such as "1e3" or "5 ft" fail the
    /// match and give 0.
    /// </summary>
    private static readonly Regex InputPattern = new(
        @"^\s*(?<num>[-+]?\d+(?:[.,]\d+)?)\s*(?<unit>mm|cm|in|inch|inches|px|pixel|pixels)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static int ParseToPixels(string input, string defaultUnit = "mm")
    {
        if (string.IsNullOrWhiteSpace(input))
            return 0;

        var match = InputPattern.Match(input);
        if (!match.Success)
            return 0;

        // The comma is swapped for a dot so that "2,5cm" parses as 2.5 under invariant culture.
        if (!double.TryParse(match.Groups["num"].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return 0;

        if (value < 0)
            value = 0;

        var unitToken = match.Groups["unit"].Value.ToLowerInvariant();
        // An unknown default unit falls through to millimetres in the switch.
        var unit = string.IsNullOrEmpty(unitToken) ? (defaultUnit ?? "mm").ToLowerInvariant() : unitToken;

        var pixels = unit switch
        {
            "px" or "pixel" or "pixels" => value,
            "in" or "inch" or "inches" => value * PixelsPerInch,
            "cm" => value * PixelsPerCm,
            _ => value * PixelsPerMm
        };

        // Math.Round rounds halves to even, so 2.5 px gives 2.
        return (int)Math.Round(pixels);
    }

    public static string FormatFromPixels(int pixels, string unit = "mm")
    {
        if (pixels < 0)
            pixels = 0;

        unit = (unit ?? "mm").ToLowerInvariant();

        var val = unit switch
        {
            "px" or "pixel" or "pixels" => pixels,
            "in" or "inch" or "inches" => pixels / PixelsPerInch,
            "cm" => pixels / PixelsPerCm,
            _ => pixels / PixelsPerMm
        };

        var suffix = unit switch
        {
            "in" or "inch" or "inches" => "in",
            "cm" => "cm",
            "px" or "pixels" or "pixel" => "px",
            _ => "mm"
        };

        // Physical units keep at most two decimals and drop trailing zeros, so 300 px in cm gives
        // "2.54cm".
        var decimals = suffix == "px" ? "0" : "0.##";
        return val.ToString(decimals, CultureInfo.InvariantCulture) + suffix;
    }
}
