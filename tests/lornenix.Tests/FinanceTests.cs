/*
 * Follows FinanceManager through an event from start to end: printing costs, revenue, the history
 * kept in finance.json in the app folder, and what happens when that file cannot be read. The
 * manager reads the file when it is built, so a new instance shows what was saved. Also checks how
 * Money.ParseOptional reads amounts written with either decimal separator.
 */
using lornenix.Services;
using Xunit;

namespace lornenix.Tests;

public class FinanceTests
{
    [Fact]
    public void EventLifeCycle_CountsCostsAndProfit()
    {
        // Tests share the app folder, so the file is removed first and the manager starts with no
        // saved history or event.
        File.Delete(Path.Combine(TestEnvironment.AppFolder, "finance.json"));
        var finance = new FinanceManager(_ => { });
        int changes = 0;
        finance.Changed += (_, _) => changes++;
        finance.UpdateSettings(new FinanceSettings
        {
            Cost4x6 = 1m, Cost6x8 = 2m, CostOverrideGrid = 3m,
            PriceStrip = 10m, PriceGrid = 20m, DefaultFlatFee = 100m, DefaultExtraCosts = 5m
        });

        finance.StartEvent("Wedding");
        finance.RecordPrint(PrintKinds.Strip, MediaTypes.M4x6);
        finance.RecordPrint(PrintKinds.Strip, MediaTypes.M4x6);
        finance.RecordPrint(PrintKinds.Grid, MediaTypes.M6x8);

        var totals = finance.ComputeCurrentTotals()!;
        // Three prints: the two strips use 4x6 sheets and the grid uses one 6x8 sheet.
        Assert.Equal((3, 2, 1), (totals.TotalPrints, totals.Sheets4x6, totals.Sheets6x8));
        Assert.Equal(2m + 3m, totals.MediaCost);           // strips at the 4x6 sheet cost, the grid at its override
        // The 5 media cost plus the extra costs of 5 gives 10.
        Assert.Equal(10m, totals.TotalCost);                // plus the extra costs
        Assert.Equal(140m, totals.TotalRevenue);            // 2 x 10 + 20 + flat fee 100
        // Revenue 140 minus total cost 10.
        Assert.Equal(130m, totals.Profit);
        // One line for each kind, in the order each kind was first recorded.
        Assert.Equal(new[] { PrintKinds.Strip, PrintKinds.Grid }, totals.Lines.Select(l => l.Kind));

        // Prices edited once prints are recorded do not reprice them.
        finance.UpdateSettings(new FinanceSettings { PriceStrip = 99m });
        Assert.Equal(140m, finance.ComputeCurrentTotals()!.TotalRevenue);

        var ended = finance.EndEvent()!;
        Assert.False(finance.HasActiveEvent);
        // A new manager reading the file finds the closed event, so EndEvent saved it to history.
        Assert.Equal("Wedding", Assert.Single(new FinanceManager(_ => { }).History).Name);

        Assert.False(finance.DeleteHistoryEvent("unknown"));
        Assert.True(finance.DeleteHistoryEvent(ended.Id));
        Assert.Empty(finance.History);
        // Eight changes: two settings updates, the start, three prints, the end and the one delete
        // that succeeded. The failed delete and the totals queries raise nothing.
        Assert.Equal(8, changes);
    }

    [Fact]
    public void PrintOutsideAnEvent_OpensOneAndClearHistoryEmptiesIt()
    {
        var finance = new FinanceManager(_ => { });
        // Ends any event that is still running, so the print below starts with no event open.
        finance.EndEvent();
        finance.RecordPrint(PrintKinds.Id44, MediaTypes.M4x6);
        Assert.Equal(1, finance.CurrentEvent!.CountFor(PrintKinds.Id44));

        finance.StartEvent("Next");   // closes the running one into history
        Assert.NotEmpty(finance.History);
        finance.ClearHistory();
        Assert.Empty(finance.History);
    }

    [Fact]
    public void UnreadableFinanceFile_IsKeptBeforeTheNextSave()
    {
        var path = Path.Combine(TestEnvironment.AppFolder, "finance.json");
        // Cut-off JSON that cannot be parsed.
        File.WriteAllText(path, "{ \"History\": [ {");
        var finance = new FinanceManager(_ => { });
        Assert.False(finance.HasActiveEvent);

        finance.StartEvent("After the damage");
        // The next save first copies the damaged file to a finance.json.*.bak file, keeping its
        // exact text.
        var kept = Directory.GetFiles(TestEnvironment.AppFolder, "finance.json.*.bak");
        Assert.Equal("{ \"History\": [ {", File.ReadAllText(Assert.Single(kept)));
        // The backup is removed, so that the Single check still holds the next time the tests run.
        File.Delete(kept[0]);
        Assert.Equal("After the damage", new FinanceManager(_ => { }).CurrentEvent!.Name);
    }

    [Theory]
    [InlineData("R$ 7,50", "7.50")]
    [InlineData("1.234,56", "1234.56")]
    [InlineData("1,234.56", "1234.56")]
    [InlineData("", null)]
    public void Money_ParseOptional_ReadsBothSeparators(string text, string? expected)
    {
        // The expected value is parsed with the invariant culture, so the test gives the same
        // result whatever culture the machine uses.
        Assert.Equal(expected == null ? null : decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), Money.ParseOptional(text));
    }
}
