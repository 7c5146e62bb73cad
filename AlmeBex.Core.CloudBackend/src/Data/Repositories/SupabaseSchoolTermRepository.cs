using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Supabase;
using Supabase.Postgrest;
using AlmeBex.Core;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Supabase-backed <see cref="ISchoolTermRepository"/>. The school-term start-date
    /// anchors feed every class's week-number calculation on every device, so they live
    /// in cloud_school_terms and sync to all devices rather than sitting in local SQLite.
    /// Mirrors the shape of <see cref="SupabaseClassRepository"/>.
    /// </summary>
    public sealed class SupabaseSchoolTermRepository : ISchoolTermRepository
    {
        private readonly Supabase.Client _supabase;

        public SupabaseSchoolTermRepository(Supabase.Client supabase) => _supabase = supabase;

        public async Task<SchoolTermSetup?> GetSetupAsync(CancellationToken ct = default)
        {
            var userId = await _supabase.GetCurrentUserIdAsync();
            // When nobody is signed in this returns null, while the save and clear methods throw
            // instead.
            if (userId == null) return null;

            var response = await _supabase.From<CloudSchoolTerm>()
                .Where(t => t.UserId == Guid.Parse(userId))
                .Get(ct);

            return AssembleSetup(response.Models);
        }

        public async Task<SchoolTermSetup?> GetSetupAndClaimAsync(CancellationToken ct = default)
        {
            // A backfill runs only when no setup is found, and a false result from it yields null.
            if (await GetSetupAsync(ct) is { } existing) return existing;

            // Backfill sweep #2 (same shape as SupabaseClassRepository).
            return !await _supabase.BackfillCurrentUserDataAsync(ct) ? null : (await GetSetupAsync(ct));
        }

        public async Task<SchoolTermSetup> SaveFirstTermAsync(DateOnly startDate, CancellationToken ct = default)
        {
            var userId = await _supabase.GetCurrentUserIdAsync();
            if (userId == null) throw new InvalidOperationException("User is not authenticated.");

            var row = new CloudSchoolTerm
            {
                UserId = Guid.Parse(userId),
                TermIndex = 1,
                StartDate = startDate,
                EndDate = startDate.AddDays(GridWeekSequence.TermSpanDays)
            };

            await _supabase.From<CloudSchoolTerm>()
                .Upsert(row, new QueryOptions
                {
                    Returning = QueryOptions.ReturnType.Minimal,
                    // Composite key (user_id, term_index) — only term 1 exists at this point.
                    OnConflict = "user_id,term_index"
                }, ct);

            return new SchoolTermSetup(new DateOnly[] { startDate }.AsReadOnly());
        }

        public async Task SaveExtendedStartsAsync(IReadOnlyList<DateOnly> starts, CancellationToken ct = default)
        {
            var userId = await _supabase.GetCurrentUserIdAsync();
            if (userId == null) throw new InvalidOperationException("User is not authenticated.");
            // An empty list is rejected because ordered[0] becomes term 1's start.
            if (starts.Count == 0) throw new ArgumentException("At least one start date is required.", nameof(starts));

            var baseQuery = _supabase.From<CloudSchoolTerm>().Where(t => t.UserId == Guid.Parse(userId));

            //  1. Find the cloud row for term 1; every later term hangs off it.
            //  2. Wipe later terms but keep term 1, moving its start if the earliest start changed.
            var ordered = starts.OrderBy(d => d).ToArray();
            CloudSchoolTerm firstRow;
            try
            {
                // Single throws InvalidOperationException when no term-1 row matches, and that is
                // rethrown with a message the user can act on.
                firstRow = (await baseQuery.Get(ct)).Models.Single(t => t.TermIndex == 1);
            }
            catch (InvalidOperationException)
            {
                throw new InvalidOperationException(
                    "No school term is set up for this account yet. Set up your first term before extending.");
            }

            // Later terms are deleted before the new ones are written, so a shorter list leaves no
            // stale rows. For example, going from four terms to three would otherwise keep index
            // 4.
            await baseQuery.Where(t => t.TermIndex > 1).Delete(new QueryOptions
            {
                Returning = QueryOptions.ReturnType.Minimal
            }, ct);

            // Term 1's row is kept, and only its start moves, when the earliest requested start
            // differs from the stored one.
            if (firstRow.StartDate != ordered[0])
            {
                await baseQuery.Where(t => t.TermIndex == 1).Set(t => t.StartDate, ordered[0]).Update(cancellationToken: ct);
                firstRow.StartDate = ordered[0];
            }

            // Positions in the sorted list map to term indices, so ordered[1] becomes TermIndex 2.
            // Three starts yield indices 1, 2 and 3.
            var successors = ordered.Skip(1).Select((start, i) => new CloudSchoolTerm
            {
                UserId = Guid.Parse(userId),
                TermIndex = i + 2,
                StartDate = start,
                EndDate = start.AddDays(GridWeekSequence.TermSpanDays)
            }).ToList();
            // With a single start there are no successors, so only term 1 remains.
            if (successors.Count > 0)
                await _supabase.From<CloudSchoolTerm>().Upsert(successors, new QueryOptions
                {
                    Returning = QueryOptions.ReturnType.Minimal,
                    // Composite key (user_id, term_index) — successors start at index 2, after term 1.
                    OnConflict = "user_id,term_index"
                }, ct);

            // Announce the extension for other linked devices (cloud-only; never mirrored into
            // local SQLite).
            await AnnounceExtensionAsync(ct);
        }

        /// <summary>
        /// Deletes every cloud school-term row for the current user — the "Reset school terms"
        /// tool-bar action — so onboarding runs again from the beginning.
        /// </summary>
        public async Task ClearAllStartsAsync(CancellationToken ct = default)
        {
            var userId = await _supabase.GetCurrentUserIdAsync();
            if (userId == null) throw new InvalidOperationException("User is not authenticated.");

            await _supabase.From<CloudSchoolTerm>()
                .Where(t => t.UserId == Guid.Parse(userId))
                .Delete(new QueryOptions { Returning = QueryOptions.ReturnType.Minimal }, ct);

            // Other devices are also signalled after a reset, so they drop their terms too.
            await AnnounceExtensionAsync(ct);
        }

        public async Task<IReadOnlyList<DateOnly>> GetTermStartsAsync(CancellationToken ct = default) =>
            (await GetSetupAsync(ct))?.Starts ?? Array.Empty<DateOnly>();

        public async Task SaveFamilyTermStartsAsync(IReadOnlyList<DateOnly> starts, CancellationToken ct = default)
        {
            if (await GetSetupAsync(ct) is null) await SaveFirstTermAsync(starts.Min(), ct);
            await SaveExtendedStartsAsync(starts, ct);
        }

        /// <summary>Assemble a setup from a (possibly multi-term) set of cloud rows.</summary>
        private static SchoolTermSetup? AssembleSetup(IEnumerable<CloudSchoolTerm> rows)
        {
            // The result is ordered by TermIndex, so list position i holds term i + 1's start.
            var ordered = rows.OrderBy(r => r.TermIndex).ToList();
            // No rows means no setup, and callers see null rather than an empty list.
            if (ordered.Count == 0) return null;
            return new SchoolTermSetup(ordered.Select(r => r.StartDate).ToList().AsReadOnly());
        }

        /// <summary>
        /// Bumps this account's cloud sync cursor so other linked devices refetch and
        /// pick up the change. Cloud-only and deliberately NOT upserted into local SQLite.
        /// </summary>
        private async Task AnnounceExtensionAsync(CancellationToken ct)
        {
            var userId = await _supabase.GetCurrentUserIdAsync();
            // Without a signed-in user the announcement is skipped silently.
            if (userId == null) return;

            await _supabase.From<CloudSyncCursor>().Upsert(new CloudSyncCursor
            {
                UserId = Guid.Parse(userId),
                LastPulledAt = DateTimeOffset.UtcNow.ToString("O")
            }, new QueryOptions { Returning = QueryOptions.ReturnType.Minimal }, ct);
        }
    }
}
