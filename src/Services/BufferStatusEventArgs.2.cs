/*
 * Carries one snapshot of strip and grid buffer fill against their maximums, printing state,
 * per-type print counts and seconds remaining, fixed at creation through init-only properties.
 */
using System.Windows;

namespace lornenix.Services;

/// <summary>
/// Event args for buffer status updates.
/// </summary>
public class BufferStatusEventArgs : EventArgs
{
    public int StripCount { get; init; }
    public int StripMax { get; init; }
    public int GridCount { get; init; }
    public int GridMax { get; init; }
    public bool IsPrinting { get; init; }
    /// <summary>
    /// Stays null unless the sender sets a job name.
    /// </summary>
    public string? CurrentPrintJob { get; init; }
    
    // Print counters
    public int StripPrintCount { get; init; }
    public int GridPrintCount { get; init; }
    public int StandardPrintCount { get; init; }
    
    // Seconds remaining
    public int StripSecondsRemaining { get; init; }
    public int GridSecondsRemaining { get; init; }
}
