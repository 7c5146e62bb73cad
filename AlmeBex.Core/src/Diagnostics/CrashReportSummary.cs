/*
 * Immutable summary of one crash report: identifiers, versions, the raw timestamp text, exception
 * and signal details, the faulting thread, its frames and the throw site. Every value is stored
 * exactly as the constructor receives it, with no parsing, trimming or null checks. Fingerprint is
 * the only derived member, built by DiagnosticsSanitizer.Fingerprint from four of the stored
 * values. Deconstruct returns the twelve values in constructor order, so positional patterns line
 * up with the constructor.
 */
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Diagnostics
{
    /// <summary>
    /// Record equality compares each stored value with its default comparer. For the two lists that
    /// is reference equality unless the list type overrides Equals, so two summaries built from
    /// separate but identical frame lists compare unequal.
    /// </summary>
    public sealed record class CrashReportSummary : IEquatable<CrashReportSummary>
    {
        /// <summary>
        /// The constructor does not check Frames against this count, so a summary built with more
        /// than 48 frames keeps them all.
        /// </summary>
        public const int MaxFrames = 48;

        /// <summary>
        /// Both lists are stored as references, so a mutable list that is passed in and changed
        /// later shows the change through Frames or ThrowSite.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CrashReportSummary(
            string IncidentId,
            string AppVersion,
            string BuildVersion,
            string OsVersion,
            string TimestampRaw,
            string ExceptionType,
            string Signal,
            string Termination,
            int FaultingThread,
            string FaultingThreadName,
            IReadOnlyList<string> Frames,
            IReadOnlyList<string> ThrowSite)
        {
            this.IncidentId = IncidentId;
            this.AppVersion = AppVersion;
            this.BuildVersion = BuildVersion;
            this.OsVersion = OsVersion;
            this.TimestampRaw = TimestampRaw;
            this.ExceptionType = ExceptionType;
            this.Signal = Signal;
            this.Termination = Termination;
            this.FaultingThread = FaultingThread;
            this.FaultingThreadName = FaultingThreadName;
            this.Frames = Frames;
            this.ThrowSite = ThrowSite;
        }

        public string IncidentId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string AppVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string BuildVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string OsVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string TimestampRaw
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string ExceptionType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string Signal
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string Termination
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        /// <summary>
        /// A plain int with no range check; the thread name is stored separately and nothing ties
        /// the two together.
        /// </summary>
        public int FaultingThread
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string FaultingThreadName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public IReadOnlyList<string> Frames
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public IReadOnlyList<string> ThrowSite
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        /// <summary>
        /// Recomputed on every read; having no backing field, it takes no part in record equality
        /// or Deconstruct.
        /// </summary>
        public string Fingerprint
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => DiagnosticsSanitizer.Fingerprint(ExceptionType, Signal, ThrowSite, Frames);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deconstruct(out string IncidentId, out string AppVersion, out string BuildVersion, out string OsVersion, out string TimestampRaw, out string ExceptionType, out string Signal, out string Termination, out int FaultingThread, out string FaultingThreadName, out IReadOnlyList<string> Frames, out IReadOnlyList<string> ThrowSite)
        {
            IncidentId = this.IncidentId;
            AppVersion = this.AppVersion;
            BuildVersion = this.BuildVersion;
            OsVersion = this.OsVersion;
            TimestampRaw = this.TimestampRaw;
            ExceptionType = this.ExceptionType;
            Signal = this.Signal;
            Termination = this.Termination;
            FaultingThread = this.FaultingThread;
            FaultingThreadName = this.FaultingThreadName;
            Frames = this.Frames;
            ThrowSite = this.ThrowSite;
        }
    }
}
