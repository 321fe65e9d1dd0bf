/*
 * Saves an AppSettings with a different value in every printer slot and margin set. It then loads
 * it through a new SettingsManager and checks that every value comes back, along with the log line
 * reporting a good load.
 */
using lornenix.Services;
using Xunit;

namespace lornenix.Tests;

public class SettingsTests
{
    [Fact]
    public void SaveThenLoad_KeepsEveryPrinterAndMargin()
    {
        var log = new List<string>();
        var manager = new SettingsManager(log.Add);
        var settings = new AppSettings
        {
            Printer1 = "Strip", Printer2 = "Grid", Printer3 = "Standard", Printer4 = "Photo 6x8",
            StripMargins = new MarginSettings { Top = 1 },
            GridMargins = new MarginSettings { Bottom = 2 },
            StandardMargins = new MarginSettings { Left = 3 },
            Id68Margins = new MarginSettings { Top = 4, Bottom = 5, Left = 6, Right = 7 },
            MarginUnit = "in", StripBufferTimeout = 9, GridBufferTimeout = 11,
            GridPaperSize = "6x4", ExposureCompensationPercent = 150
        };

        manager.Save(settings);
        // A second manager instance loads what the first one saved.
        var loaded = new SettingsManager(log.Add).Load();

        Assert.Equal(("Strip", "Grid", "Standard", "Photo 6x8"), (loaded.Printer1, loaded.Printer2, loaded.Printer3, loaded.Printer4));
        Assert.Equal((4, 5, 6, 7), (loaded.Id68Margins.Top, loaded.Id68Margins.Bottom, loaded.Id68Margins.Left, loaded.Id68Margins.Right));
        Assert.Equal((1, 2, 3), (loaded.StripMargins.Top, loaded.GridMargins.Bottom, loaded.StandardMargins.Left));
        // The exposure percent comes back as the double 150.0.
        Assert.Equal(("in", 9, 11, "6x4", 150.0), (loaded.MarginUnit, loaded.StripBufferTimeout, loaded.GridBufferTimeout, loaded.GridPaperSize, loaded.ExposureCompensationPercent));
        Assert.Contains("[SETTINGS] Settings loaded successfully", log);
    }
}
