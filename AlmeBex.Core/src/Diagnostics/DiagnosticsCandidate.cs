/*
 * Plain immutable records for diagnostics files and a zip package: candidate files with size and
 * last write time, chosen files with a byte count and truncation flag, package options with a
 * total-size cap, and a result holding the zip path, the chosen files and the zip size. No
 * validation happens in any of them. DiagnosticsPackageResult.IsEmpty is the only computed member.
 * Each Deconstruct returns its values in constructor order.
 */
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Diagnostics
{
    public sealed record class DiagnosticsCandidate : IEquatable<DiagnosticsCandidate>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DiagnosticsCandidate(string Name, long Length, DateTime LastWriteUtc)
        {
            this.Name = Name;
            this.Length = Length;
            this.LastWriteUtc = LastWriteUtc;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deconstruct(out string Name, out long Length, out DateTime LastWriteUtc)
        {
            Name = this.Name;
            Length = this.Length;
            LastWriteUtc = this.LastWriteUtc;
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public long Length
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public DateTime LastWriteUtc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }
    }

    public sealed record class DiagnosticsSelection : IEquatable<DiagnosticsSelection>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DiagnosticsSelection(string Name, long Bytes, bool Truncated)
        {
            this.Name = Name;
            this.Bytes = Bytes;
            this.Truncated = Truncated;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deconstruct(out string Name, out long Bytes, out bool Truncated)
        {
            Name = this.Name;
            Bytes = this.Bytes;
            Truncated = this.Truncated;
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public long Bytes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public bool Truncated
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }
    }

    public sealed record class DiagnosticsPackageOptions : IEquatable<DiagnosticsPackageOptions>
    {
        /// <summary>
        /// Both prefixes are constants on the type, so they are not record fields and take no part
        /// in equality, construction or Deconstruct.
        /// </summary>
        public const string ErrorsPrefix = "errors-";

        public const string CombinedPrefix = "almebex-";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DiagnosticsPackageOptions(long MaxTotalBytes = 8_388_608L)
        {
            this.MaxTotalBytes = MaxTotalBytes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deconstruct(out long MaxTotalBytes)
        {
            MaxTotalBytes = this.MaxTotalBytes;
        }

        public long MaxTotalBytes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }
    }

    public sealed record class DiagnosticsPackageResult : IEquatable<DiagnosticsPackageResult>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DiagnosticsPackageResult(string ZipPath, IReadOnlyList<DiagnosticsSelection> Files, long ZipBytes)
        {
            this.ZipPath = ZipPath;
            this.Files = Files;
            this.ZipBytes = ZipBytes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deconstruct(out string ZipPath, out IReadOnlyList<DiagnosticsSelection> Files, out long ZipBytes)
        {
            ZipPath = this.ZipPath;
            Files = this.Files;
            ZipBytes = this.ZipBytes;
        }

        public string ZipPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public IReadOnlyList<DiagnosticsSelection> Files
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        public long ZipBytes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            init;
        }

        /// <summary>
        /// True for a null list or an empty one. ZipPath and ZipBytes are not consulted, so a
        /// result with no files counts as empty whatever its zip size.
        /// </summary>
        public bool IsEmpty
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Files is null || Files.Count == 0;
        }
    }
}
