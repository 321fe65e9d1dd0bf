/*
 * Checks UnitConverter at 300 pixels per inch. Text in mm, cm, in or px is read into pixels, using
 * the default unit when no unit is given. Pixels are written back as text in a given unit, and bad
 * or negative input comes out as 0.
 */
using lornenix.Services;
using Xunit;

namespace lornenix.Tests;

public class UnitConverterTests
{
    /// <summary>
    /// Worked examples: 10 mm is 118.1 px, giving 118; 0.5 in is 150; "2,5" in the default mm unit
    /// is 29.5 px, giving 30; negative, blank or unreadable text gives 0.
    /// </summary>
    [Theory]
    [InlineData("10mm", "mm", 118)]
    [InlineData("1 cm", "mm", 118)]
    [InlineData("0.5in", "mm", 150)]
    [InlineData("2,5", "mm", 30)]          // comma decimal, default unit
    [InlineData("40", "px", 40)]
    [InlineData("1", "in", 300)]
    [InlineData("-3mm", "mm", 0)]
    [InlineData("  ", "mm", 0)]
    [InlineData("ten mm", "mm", 0)]
    public void ParseToPixels_ReadsEachUnit(string input, string defaultUnit, int expected)
    {
        Assert.Equal(expected, UnitConverter.ParseToPixels(input, defaultUnit));
    }

    [Fact]
    public void FormatFromPixels_WritesBackInTheUnit()
    {
        // The 118 px from 10 mm converts back to 9.99 mm, so the rounding to whole pixels shows in
        // the result.
        Assert.Equal("9.99mm", UnitConverter.FormatFromPixels(UnitConverter.ParseToPixels("10mm"), "mm"));
        Assert.Equal("0.5in", UnitConverter.FormatFromPixels(150, "in"));
        Assert.Equal("1cm", UnitConverter.FormatFromPixels(118, "cm"));
        Assert.Equal("40px", UnitConverter.FormatFromPixels(40, "px"));
        // Negative pixels are written as 0.
        Assert.Equal("0mm", UnitConverter.FormatFromPixels(-5, "mm"));
    }
}
