/*
 * Reports a finished print's kind and media, each defaulting to an empty string when not set.
 */
using System;

namespace lornenix.Services
{
    public class PrintCompletedEventArgs : EventArgs
    {
        public string Kind { get; init; } = "";
        public string Media { get; init; } = "";
    }
}
