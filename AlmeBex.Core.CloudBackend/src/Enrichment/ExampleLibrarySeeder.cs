/*
 * Asks the "zen-seed-examples" edge function to seed the example library and returns the number of
 * rows it reports seeding. It returns 0 without logging an outcome when the client is
 * unconfigured, the call or deserialization throws, or the reply is null. Otherwise it logs
 * according to the outcome.
 */
using Microsoft.Extensions.Logging;

namespace AlmeBex.Core.CloudBackend.Enrichment;

public sealed class ExampleLibrarySeeder : IExampleLibrarySeeder
{
    private readonly EdgeFunctionClient _client;
    private readonly ILogger<ExampleLibrarySeeder> _logger;

    public ExampleLibrarySeeder(EdgeFunctionClient client, ILogger<ExampleLibrarySeeder> logger)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<int> EnsureSeededAsync(CancellationToken ct)
    {
        if (!_client.IsConfigured)
        {
            _logger.LogDebug("zen-seed-examples skipped — EDGE_FUNCTION_BASE_URL not set");
            return 0;
        }

        SeedResponse? resp;
        try
        {
            var body = await _client.PostJsonAsync("zen-seed-examples", new { }, ct);
            resp = await _client.DeserializeAsync<SeedResponse>(body, ct);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, including cancellation through ct, so a failed seed
            // returns 0 and never reaches the caller.
            _logger.LogWarning(ex, "zen-seed-examples call failed");
            return 0;
        }

        if (resp is null)
            return 0;

        // This reason is checked before Ok, so such a reply is logged only at trace level even
        // when Ok is true.
        if (resp.Reason is "library_already_populated")
            _logger.LogTrace("zen-seed-examples: library already populated — no-op");
        else if (resp.Ok)
            _logger.LogInformation(
                "zen-seed-examples: seeded {Seeded} Example rows across {Templates} templates",
                resp.Seeded, resp.Templates);
        else
            _logger.LogWarning(
                "zen-seed-examples: non-ok result (reason={Reason}, errors={ErrorCount})",
                resp.Reason, resp.Errors?.Count ?? 0);

        // Seeded is returned for any non-null reply, non-ok ones included.
        return resp.Seeded;
    }

    private sealed class SeedResponse
    {
        public bool Ok { get; set; }
        public int Seeded { get; set; }
        public int Templates { get; set; }
        public string? Reason { get; set; }
        public List<string>? Errors { get; set; }
    }
}
