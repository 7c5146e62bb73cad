using System.Text.Json;
using AlmeBex.Core.Models;
using AlmeBex.Core.Recall;
using AlmeBex.Core.Recording;

namespace AlmeBex.Core.Recording;

/// <summary>
/// The <b>whole-book</b> Listening recording cache: its format version and the field names
/// its entries are written with.
/// </summary>
public static class WholeBookTranscriptCache
{
    /// <summary>The most recent format — the one new entries are written in.</summary>
    public const int FormatVersion = 1;

    /// <summary>The wire identifiers.</summary>
    public static class Fields
    {
        /// <summary>
        /// Existing entries store these exact strings as keys, so changing any value changes the
        /// stored format without changing FormatVersion.
        /// </summary>
        public const string Version = "v";
        public const string AudioBytes = "bytes";
        public const string AudioSha256 = "sha256";
        public const string Language = "lang";
        public const string Build = "build";
        public const string Engine = "engine";
        public const string Text = "text";
        public const string Segments = "segments";
        /// <summary>
        /// These keys are written once per segment, inside each element of Segments.
        /// </summary>
        public const string SegmentText = "t";
        public const string SegmentStart = "s";
        public const string SegmentEnd = "e";
        public const string NoSpeechProb = "nsp";
        public const string AvgLogprob = "alp";
    }
}
