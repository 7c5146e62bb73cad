/*
 * Recognizes text in PNG images with the Vision framework and reports the lines, duration and any
 * error as an OcrResult. Each call builds a language plan from the requested codes, Vision's
 * supported list and the device's preferred languages. It logs each ambiguity in that plan once
 * per service instance, then runs a synchronous text request on a worker thread. Errors become
 * unsuccessful results, while cancellation is rethrown. The supported list is queried anew on
 * every call; the device languages are read once and cached under a lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Foundation;
using Microsoft.Extensions.Logging;
using Vision;
using AlmeBex.Services;
using AlmeBex.Core.Text;

namespace AlmeBex.Platforms.iOS;

public class AppleOcrService : IOcrService, IOcrEngine
{
    private readonly ILogger<AppleOcrService> _logger;
    /// <summary>
    /// Guards the lazy initialization of _deviceLanguages.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys of warnings already logged; the byte values are unused. TryAdd returns true for only
    /// the first caller, so each warning is logged once even when calls run concurrently, and the
    /// keys compare case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _warnedLanguages = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string>? _deviceLanguages;

    public AppleOcrService(ILogger<AppleOcrService> logger)
    {
        _logger = logger;
    }

    public OcrProvider Provider { get; } = OcrProvider.Apple;

    public string DisplayName { get; } = "Apple Native";

    public bool IsSupported { get; } = true;

    public string? UnsupportedReason { get; } = null;

    public async Task<IReadOnlyList<string>> GetSupportedLanguagesAsync()
    {
        return await Task.Run(() =>
        {
            // This request exists only to query the language list, so its completion handler does
            // nothing.
            var r = new VNRecognizeTextRequest(static (_, _) => { });
            
            // The out error is discarded; the codes come back as NSStrings and are converted to
            // .NET strings.
            return r.GetSupportedRecognitionLanguages(out NSError _)
                            .Select(s => s.ToString())
                            .ToList();
        });
    }

    public async Task<OcrResult> RecognizeTextAsync(
        byte[] pngBytes,
        CancellationToken ct,
        string[]? recognitionLanguages = null)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            var plan = OnDeviceOcrRouting.Plan(
                recognitionLanguages,
                await GetSupportedLanguagesAsync(),
                GetDeviceLanguages());

            WarnOnceForAmbiguities(plan);

            return await Task.Run(() =>
            {
                using var nsData = NSData.FromArray(pngBytes);
                using var handler = new VNImageRequestHandler(nsData, new VNImageOptions());

                var request = new VNRecognizeTextRequest(static (_, _) => { });
                // MinimumTextHeight is a fraction of the image height, so on a 1000-pixel-tall
                // image text shorter than about 40 pixels is ignored.
                request.RecognitionLevel = VNRequestTextRecognitionLevel.Accurate;
                request.UsesLanguageCorrection = true;
                request.MinimumTextHeight = 0.04f;
                request.RecognitionLanguages = plan.RecognitionLanguages.ToArray();

                // Perform runs synchronously, so request.Results is filled once it returns.
                handler.Perform([request], out NSError error);

                if (error != null)
                {
                    // If the token was cancelled by the time Vision reports an error, the call
                    // throws cancellation instead of returning a failure result.
                    if (ct.IsCancellationRequested)
                        throw new OperationCanceledException(ct);

                    _logger.LogError("Vision OCR failed: {Message}", error.LocalizedDescription);

                    return new OcrResult
                    {
                        Success = false,
                        Provider = OcrProvider.Apple,
                        DurationMs = sw.ElapsedMilliseconds,
                        Error = $"OCR failed: {error.LocalizedDescription}"
                    };
                }

                // Only the top candidate of each observation is kept, and blank lines are dropped:
                // observations reading "Total", "" and "12.50" give the text "Total\n12.50".
                var observations = request.Results;
                var lines = observations
                    .OfType<VNRecognizedTextObservation>()
                    .Select(static obs =>
                    {
                        var candidates = obs.TopCandidates(1);
                        return candidates.Length > 0 ? candidates[0].String : "";
                    })
                    .Where(static s => !string.IsNullOrWhiteSpace(s))
                    .ToArray();

                sw.Stop();

                return new OcrResult
                {
                    Success = true,
                    Text = string.Join("\n", lines),
                    Provider = OcrProvider.Apple,
                    DurationMs = sw.ElapsedMilliseconds
                };
            });
        }
        catch (Exception ex)
        {
            sw.Stop();

            // Cancellation exceptions pass through unchanged; any other exception is turned into
            // cancellation if the token has fired, and otherwise into a failure result.
            if (ex is OperationCanceledException)
                throw;

            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);

            _logger.LogError(ex, "Unexpected OCR error");
            return new OcrResult
            {
                Success = false,
                Provider = OcrProvider.Apple,
                DurationMs = sw.ElapsedMilliseconds,
                Error = $"OCR failed: {ex.Message}"
            };
        }
    }

    private HashSet<string> GetDeviceLanguages()
    {
        lock (_gate)
        {
            // Preferred languages are trimmed, emptied entries are removed, and the rest go into a
            // case-insensitive set; the set is built on the first call and reused, so later
            // changes to the device settings are not picked up.
            return _deviceLanguages ??= NSLocale.PreferredLanguages
                .Select(static language => language.Trim())
                .Where(static language => language.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Logs four kinds of plan warnings, each stored under its own key prefix. Where a key covers a
    /// list, the codes are sorted first so that the key does not depend on order: requests of fr,de
    /// and de,fr both give the key "de,fr".
    /// </summary>
    private void WarnOnceForAmbiguities(OnDeviceOcrPlan plan)
    {
        if (plan.WithoutRequiredNativeModel.Count > 0)
        {
            var key = string.Join(",", plan.WithoutRequiredNativeModel
                .Select(static language => language.NormalizedBcp47)
                .Order(StringComparer.OrdinalIgnoreCase));

            if (_warnedLanguages.TryAdd($"plan-model:{key}", 0))
            {
                _logger.LogWarning(
                    "Apple OCR will use its update-free required-model-free fallback model for selected language(s) {Languages}; large Vision recognition resources are not downloaded or pinned in AlmeBex cache.",
                    string.Join(", ", plan.WithoutRequiredNativeModel.Select(static language => language.NormalizedBcp47)));
            }
        }

        foreach (var language in plan.Normalized)
        {
            if (language.IsPrimarySubtag &&
                _warnedLanguages.TryAdd($"primary:{language.RequestedBcp47}", 0))
            {
                // Debug.Assert is checked only in debug builds; release builds log the warning
                // whatever the candidate count.
                Debug.Assert(language.PrimarySubtagCandidates.Length > 1);

                _logger.LogWarning(
                    "OCR language {RequestedLanguage} is ambiguous; branched to native regional language(s) {Candidates} without forcing a device region.",
                    language.RequestedBcp47,
                    string.Join(", ", language.PrimarySubtagCandidates.Select(static candidate => candidate.NormalizedBcp47)));
            }
        }

        foreach (var language in plan.WithoutRequiredNativeModel)
        {
            if (_warnedLanguages.TryAdd($"unsupported:{language.NormalizedBcp47}", 0))
            {
                _logger.LogWarning(
                    "OCR language {Language} is not in Vision's offline language list; using another language with the same ISO script. Results can be degraded.",
                    language.NormalizedBcp47);
            }
        }

        if (plan.ContainsScriptOnlyRequest.Count > 0)
        {
            var key = string.Join(",", plan.ContainsScriptOnlyRequest.Select(static language => language.RequestedBcp47)
                .Order(StringComparer.OrdinalIgnoreCase));

            if (_warnedLanguages.TryAdd($"script-only:{key}", 0))
            {
                _logger.LogWarning(
                    "Apple OCR ignores script-only codes such as {Languages} and uses script-compatible language codes from its native list.",
                    string.Join(", ", plan.ContainsScriptOnlyRequest.Select(static language => language.RequestedBcp47)));
            }
        }
    }
}
