using System;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Per-account profile, one row per account (PK = auth UID).
    /// Under RLS each account reads and writes only its own row, so there is
    /// no code-only migration and no switch-time relink here. Every method
    /// marshals to the main thread — call only from the UI thread. A
    /// repository is cheap — <see cref="CloudBackendServices.Get{TRepo}"/>
    /// builds a fresh one from the client's current (authenticated) state.
    /// </summary>
    public interface IReaderProfileRepository
    {
        /// <summary>
        /// Fetch the signed-in account's own profile row (auth UID =
        /// <paramref name="userId"/>), or null when none exists. RLS ensures
        /// a parent reads only their own account's row —
        /// never children's or another account's.
        /// <paramref name="language"/> selects a dictionary language's
        /// row; null selects the implicit English questionnaire profile. No
        /// longer consults or seeds the per-device active registry — on a
        /// multi-account platform an install IS one person.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<Models.ReaderProfile?> GetAsync(System.Guid userId, string? language = null,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Like <see cref="GetAsync"/> but reports WHY there is no profile —
        /// the teacher-invite share gate needs to distinguish "student
        /// hasn't shared" from "no profile row at all". Same RLS authorisation
        /// as the profile get. Marshals to the main thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<ReaderProfileLookup> LookupAsync(System.Guid userId, string? language = null,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Save with last-write-wins by local edit time. The cloud row is
        /// left as it is when not logged in, or when the cloud row had the
        /// later timestamp — the caller's own edit is already durable
        /// locally, so net result: no data loss, slightly different
        /// timestamps across devices.
        /// <paramref name="surveyVersion"/> selects the table's CHECK bracket
        /// (v30); the asserted value must agree with what
        /// <see cref="Models.ReaderProfile.Save"/> actually stamps as
        /// <c>telescope_version</c>. Using the repository (not Save) ensures
        /// the failure is recorded in <see cref="CloudBackendServices.InternalFailures"/>.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SaveAsync(Models.ReaderProfile profile, int surveyVersion,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Delete the reader's profile row for <paramref name="language"/>.
        /// </summary>
        Task DeleteAsync(System.Guid userId, string? language = null,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The account holder's own birth date (v38) — the minimal
        /// teacher↔student profile surface: a granted teacher reads it to
        /// compute the age band, nothing else of the family profile rides
        /// along (the RPC reports "no birthday on file" when unshared).
        /// Null when none is on file or the caller can't see one.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<DateOnly?> GetBirthDateAsync(System.Guid userId,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Save the account holder's own birth date (own-row UPDATE: the RLS
        /// write path the v38 column needs — no RPC). Marshals to the main
        /// thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetBirthDateAsync(System.Guid userId, DateOnly birthDate,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Read the account's current school level and the month its school
        /// year starts (v39) — the pair <see cref="SetCurrentSchoolLevelAsync"/>
        /// stores. Marshals to the main thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<(string? schoolLevel, int? schoolYearStartMonth)> GetCurrentSchoolLevelAsync(System.Guid userId,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Mark the account's current school level (v39) — the reader
        /// declared they left their year level (e.g. year 5 turned 13); later
        /// spelling tests are then measured on the school-spelling track in
        /// the head's classes rather than the by-age band. Own-row UPDATE
        /// under RLS; marshals to the main thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetCurrentSchoolLevelAsync(System.Guid userId,
            string schoolLevel, int? schoolYearStartMonth,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Read the family's spelling-school composition prompt language
        /// — which dictionary language every teacher-composed spelling
        /// test (Story A/B/C and the random book) is seeded in; the school-
        /// spelling-results tab stamps the current value on a new list.
        /// Returns 'en', or the given dictionary language. No own row / no
        /// value → 'en' (never null: 'en' is the convention). Family-wide
        /// setting: readable wherever the account can read the profile
        /// (schools row included). Marshals
        /// to the main thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> GetCompositionPromptLanguageAsync(System.Guid userId,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Set the family's spelling-school composition prompt language
        /// — the COMPOSITION group only; the sound voice
        /// setting is untouched (sound and composition are independent).
        /// Callers pass 'en', or a dictionary language code.
        /// Own-row UPDATE under RLS (creates the row when absent).
        /// Family-wide setting: writable by a parent and by a teacher with
        /// an ACTIVE grant. Marshals to the
        /// main thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetCompositionPromptLanguageAsync(System.Guid userId,
            string language,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Read the family's independent COMPOSITION group — drives
        /// the school-spelling registry language and stamps every newly
        /// composed test. 'en', or a dictionary language code. No own row →
        /// 'en' (never null: 'en' is the convention). Family-wide setting,
        /// same read rules as the sound group. Marshals to the main thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task<string> GetCompositionLanguageAsync(System.Guid userId,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Set the family's COMPOSITION group. Callers pass 'en', or
        /// a dictionary language code. Own-row UPDATE under RLS (creates the
        /// row when absent); the sound group is untouched. Family-wide
        /// settings policy: writable by a parent and by a
        /// teacher with an ACTIVE grant; marshals to the main thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task SetCompositionLanguageAsync(System.Guid userId,
            string language,
            System.Threading.CancellationToken ct = default);

    }
}
