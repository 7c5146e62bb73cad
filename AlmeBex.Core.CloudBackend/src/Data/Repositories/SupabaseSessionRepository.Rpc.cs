/*
 * Adds two private sealed records to the partial repository class; each carries only a boolean Ok,
 * so only this class can use them.
 */
using System.Threading.Channels;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Models;
using AlmeBex.Core.Analytics;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

public sealed partial class SupabaseSessionRepository
{
    private sealed record ReassignResult(bool Ok);
    private sealed record RecordingEditResult(bool Ok);
}
