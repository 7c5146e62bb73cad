/*
 * Immutable record of one process exit: its timestamp, a reason code, a description, the process
 * id and name, and a way to open its trace. The trace is not held as data. OpenTrace is a
 * delegate, so a stream exists only when a caller invokes it. Values are stored as given with no
 * checks.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Diagnostics
{
    /// <summary>
    /// Record equality compares OpenTrace by delegate equality, matching target and method. Two
    /// records made with separate lambdas over different captured objects are therefore unequal
    /// even when every other value matches.
    /// </summary>
    public sealed record class ProcessExitRecord
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProcessExitRecord(long TimestampMs, int Reason, string Description, int Pid, string ProcessName, Func<Stream> OpenTrace)
        {
            this.TimestampMs = TimestampMs;
            this.Reason = Reason;
            this.Description = Description;
            this.Pid = Pid;
            this.ProcessName = ProcessName;
            this.OpenTrace = OpenTrace;
        }

        public long TimestampMs
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public int Reason
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string Description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public int Pid
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public string ProcessName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public Func<Stream> OpenTrace
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deconstruct(out long TimestampMs, out int Reason, out string Description, out int Pid, out string ProcessName, out Func<Stream> OpenTrace)
        {
            TimestampMs = this.TimestampMs;
            Reason = this.Reason;
            Description = this.Description;
            Pid = this.Pid;
            ProcessName = this.ProcessName;
            OpenTrace = this.OpenTrace;
        }
    }
}
