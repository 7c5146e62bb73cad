/*
 * Fixed settings for reporting process exits: the reason code counted as an ANR, the state file
 * name, and caps on excerpt length and on trace bytes read.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace AlmeBex.Core.Diagnostics
{
    public static class AnrExitReporter
    {
        public const int ReasonAnr = 6;
        public const string StateFileName = "anr-exits-reported.json";
        public const int MaxExcerptChars = 6000;
        /// <summary>
        /// 512 * 1024 = 524,288 bytes.
        /// </summary>
        public const int MaxTraceBytesRead = 512 * 1024;
        private const string LastReportedKey = "lastReportedTimestampMs";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteLastReported(string stateFile, long timestampMs)
        {
            _ = stateFile;
            _ = timestampMs;
        }
    }
}
