/*
 * Runs PrintQueueManager with real collaborators. Logic ids are routed to strip, grid, standard,
 * 6x8 or 4x4 handling. Strip and grid photos wait in buffers until they are full, their timeout
 * runs out, or they are flushed. Every BufferStatusChanged event is recorded, so the tests can
 * check buffer counts and print jobs in order. ProcessImageAsync returns null while a photo waits
 * in a buffer, and otherwise returns the print result message.
 */
using lornenix.Services;
using Xunit;
using static lornenix.Services.PrintQueueManager;

namespace lornenix.Tests;

/// <summary>
/// The queue as MainWindow joins it: a real compositor and printing service, no printer assigned
/// (printing itself needs Windows), so each composed print answers "No printer set ...".
/// </summary>
public class QueueTests
{
    /// <summary>
    /// Holds every status event, in the order it was raised.
    /// </summary>
    private readonly List<BufferStatusEventArgs> _status = new();
    private readonly PrintQueueManager _queue;
    private readonly byte[] _photo = TestPhotos.Jpeg(300, 400);

    public QueueTests()
    {
        _queue = new PrintQueueManager(_ => { }, new ImageCompositor(_ => { }), new PrintingService(_ => { }));
        // Events can come from another thread, for example when the strip timeout fires, so adding
        // to the list is locked.
        _queue.BufferStatusChanged += (_, e) => { lock (_status) _status.Add(e); };
    }

    /// <summary>
    /// Routing rules shown by these cases: the id is trimmed and matched without regard to case. An
    /// id_ prefix with a size beats the strip keyword, strip is checked before grid, and 8x6 counts
    /// as 6x8. Anything unmatched, including "ID 6x4" and an empty id, goes to Standard.
    /// </summary>
    [Theory]
    [InlineData("strip_2x6", LogicRoute.Strip)]
    [InlineData("  BOOTH_A ", LogicRoute.Strip)]           // configured strip id, trimmed, any case
    [InlineData("booth_b", LogicRoute.Grid)]               // configured grid id
    [InlineData("party_2x6", LogicRoute.Strip)]
    [InlineData("party_grid", LogicRoute.Grid)]
    [InlineData("strip_grid", LogicRoute.Strip)]           // strip is checked before grid
    [InlineData("id_only_6x8", LogicRoute.Photo6x8)]
    [InlineData("ID-Only 8x6", LogicRoute.Photo6x8)]
    [InlineData("id_only_4x4", LogicRoute.Photo4x4)]
    [InlineData("id_strip_6x8", LogicRoute.Photo6x8)]      // an id_ size beats the strip keyword
    [InlineData("strip_4x4", LogicRoute.Strip)]            // without id_ the strip keyword wins
    [InlineData("print_8x6", LogicRoute.Photo6x8)]
    [InlineData("print_4x4", LogicRoute.Photo4x4)]
    [InlineData("ID 6x4", LogicRoute.Standard)]
    [InlineData("", LogicRoute.Standard)]
    public void ClassifyLogicId_RoutesEachKind(string logicId, LogicRoute expected)
    {
        // The last two arguments are the strip id and the grid id set up for the booth.
        Assert.Equal(expected, ClassifyLogicId(logicId, "booth_a", "booth_b"));
    }

    [Fact]
    public async Task Strip_WaitsForItsSecondPhotoThenComposes()
    {
        // Null means the photo was put in the buffer and nothing was printed.
        Assert.Null(await _queue.ProcessImageAsync("strip_2x6", _photo));
        var waiting = _status.Last();
        Assert.Equal((1, 2, false), (waiting.StripCount, waiting.StripMax, waiting.IsPrinting));

        // The second photo completes the pair, so the strip is composed and the result is the
        // message from the print step.
        Assert.Equal("No printer set for Photo Strips (2x6)", await _queue.ProcessImageAsync("strip_2x6", _photo));
        Assert.Contains(_status, e => e.IsPrinting && e.CurrentPrintJob == "strip_2x6");
        Assert.Equal(0, _status.Last().StripCount);
        // The tuple is the strip count and then the grid count.
        Assert.Equal((0, 0), _queue.GetBufferStatus());
    }

    [Fact]
    public async Task Strip_KeepsPhotosBeyondThePairForTheNextStrip()
    {
        // With room for three, the third photo triggers a strip of two and the one photo left over
        // stays for the next strip.
        _queue.StripBufferSize = 3;
        await _queue.ProcessImageAsync("strip_2x6", _photo);
        await _queue.ProcessImageAsync("strip_2x6", _photo);
        Assert.Equal("No printer set for Photo Strips (2x6)", await _queue.ProcessImageAsync("strip_2x6", _photo));
        Assert.Equal((1, 0), _queue.GetBufferStatus());
    }

    [Fact]
    public async Task Strip_NativeTwoBySix_PrintsEachPhotoAtOnce()
    {
        // In native 2x6 mode nothing is buffered: each photo is printed on its own.
        _queue.StripNative2x6 = true;
        Assert.Equal("No printer set for Photo Strips (2x6)", await _queue.ProcessImageAsync("strip_2x6", _photo));
        Assert.Equal((0, 0), _queue.GetBufferStatus());
    }

    [Fact]
    public async Task Strip_TimeoutComposesALonePhoto()
    {
        // The timeout is 2 seconds, and the first status reports 1 second remaining.
        _queue.StripBufferTimeout = 2;
        bool printing = false;
        var standby = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Standby is set only when a status without printing follows one with printing, which
        // means the timed-out strip was printed.
        _queue.BufferStatusChanged += (_, e) =>
        {
            if (e.IsPrinting) printing = true;
            else if (printing) standby.TrySetResult(true);
        };

        Assert.Null(await _queue.ProcessImageAsync("strip_2x6", _photo));
        Assert.Equal(1, _status.Last().StripSecondsRemaining);

        await TestPhotos.Within(standby.Task);
        Assert.Equal((0, 0), _queue.GetBufferStatus());
    }

    [Fact]
    public async Task Grid_HoldsTwoOn6x4AndFourOn6x8()
    {
        // As MainWindow sets them from the paper size.
        (_queue.GridPaperSize, _queue.GridBufferSize, _queue.GridRows) = ("6x4", 2, 1);
        Assert.Null(await _queue.ProcessImageAsync("grid_6x8", _photo));
        Assert.Equal("No printer set for Photo Grid", await _queue.ProcessImageAsync("grid_6x8", _photo));
        // The job name comes from the grid paper size, not from the logic id, which still says
        // 6x8.
        Assert.Contains(_status, e => e.IsPrinting && e.CurrentPrintJob == "grid_6x4");

        (_queue.GridPaperSize, _queue.GridBufferSize, _queue.GridRows) = ("6x8", 4, 2);
        // Photos one to three are held, and each status reports its count out of 4.
        for (int i = 1; i < 4; i++)
        {
            Assert.Null(await _queue.ProcessImageAsync("grid_6x8", _photo));
            Assert.Equal((i, 4), (_status.Last().GridCount, _status.Last().GridMax));
        }
        Assert.Equal("No printer set for Photo Grid", await _queue.ProcessImageAsync("grid_6x8", _photo));
        Assert.Contains(_status, e => e.IsPrinting && e.CurrentPrintJob == "grid_6x8");
    }

    [Fact]
    public async Task Flush_ComposesPartialBuffers()
    {
        await _queue.ProcessImageAsync("strip_2x6", _photo);
        await _queue.ProcessImageAsync("grid_6x8", _photo);
        Assert.Equal((1, 1), _queue.GetBufferStatus());

        // The flush composes both partial buffers, each with one photo, and empties them.
        await _queue.FlushBuffersAsync();

        Assert.Equal((0, 0), _queue.GetBufferStatus());
        Assert.Contains(_status, e => e.IsPrinting && e.CurrentPrintJob == "strip_2x6");
        Assert.Contains(_status, e => e.IsPrinting && e.CurrentPrintJob == "grid_6x8");
    }

    [Fact]
    public async Task SinglePrints_NeedAPhotoAndTheirPrinter()
    {
        // An empty image is rejected before any printer is looked up.
        Assert.Equal("Empty image", await _queue.ProcessImageAsync("standard_6x4", Array.Empty<byte>()));
        Assert.Equal("Empty image", await _queue.ProcessImageAsync("id_only_6x8", Array.Empty<byte>()));
        Assert.Equal("No printer set for Standard (6x4)", await _queue.ProcessImageAsync("standard_6x4", _photo));
        // A 4x4 ID photo uses the Standard (6x4) printer.
        Assert.Equal("No printer set for Standard (6x4)", await _queue.ProcessImageAsync("id_only_4x4", _photo));
        Assert.Equal("No printer set for Photo 6x8", await _queue.ProcessImageAsync("id_only_6x8", _photo));
    }
}
