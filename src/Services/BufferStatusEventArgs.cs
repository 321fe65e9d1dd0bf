/*
 * Holds a fixed snapshot of strip and grid buffer fill against their maxima, print activity,
 * per-kind print counts and seconds remaining; all properties are init-only, so values are set
 * only while the object is created.
 */
using System;

namespace lornenix.Services
{
    public class BufferStatusEventArgs : EventArgs
    {
        public int StripCount { get; init; }
        public int StripMax { get; init; }
        public int GridCount { get; init; }
        public int GridMax { get; init; }
        public bool IsPrinting { get; init; }
        public string? CurrentPrintJob { get; init; }
        public int StripPrintCount { get; init; }
        public int GridPrintCount { get; init; }
        public int StandardPrintCount { get; init; }
        public int Id68PrintCount { get; init; }
        public int Id44PrintCount { get; init; }
        public int StripSecondsRemaining { get; init; }
        public int GridSecondsRemaining { get; init; }
    }
}
