using AlmeBex.Core.Ai;
using AlmeBex.Core.CloudBackend.Configuration;

namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>
/// Supabase-backed <see cref="ILlmTextService"/> — calls the cloud
/// <c>almebex-translate</c> edge function (Phase C). In offline/local mode
/// (see <see cref="IsConfigured"/>) no network call is made.
/// </summary>
public sealed class EdgeFunctionLlmTextService : ILlmTextService
{
    private readonly EdgeFunctionClient _client;
    private readonly CloudBackendOptions _options;

    /// <summary>
    /// Wire chunk size for a cap-AGGREGATED list translate (translate.js
    /// LIST_MAX_ITEMS): each HTTP call represents (size × call) units in the
    /// host's spend cap (an 84-item page = 84 translate-call units), so one
    /// aggregated page can burn the whole daily free slice. 50 sits safely
    /// inside real phrase-list sizes.
    /// </summary>
    internal const int ListBatchSize = 50;

    public EdgeFunctionLlmTextService(EdgeFunctionClient client, CloudBackendOptions options)
    {
        _client = client;
        _options = options;
    }

    /// <summary>
    /// Only offline-local runtime mode reports unconfigured. The translate methods below do not
    /// read this flag themselves.
    /// </summary>
    public bool IsConfigured => !_options.RuntimeMode.IsOfflineLocal();

    private sealed class TranslateRequest
    {
        public string? Text { get; set; }
        public string? Chinese { get; set; }
        public string? Language { get; set; }
        public bool WantPinyin { get; set; }
        public bool WantEnglish { get; set; }
        // Route hints — see ILlmTextService.TranslatePageAsync.
        public string? PinyinHint { get; set; }
    }

    private sealed class TranslateResponse
    {
        public string? Pinyin { get; set; }
        public string? English { get; set; }
    }

    private sealed class ListTranslateRequest
    {
        public IReadOnlyList<string>? Items { get; set; }
        public string? Language { get; set; }
        // Compute BOTH lanes in one round trip (pinyin, English, or both).
        public bool WantPinyin { get; set; }
        public bool WantEnglish { get; set; }
        public IReadOnlyList<string>? PinyinHints { get; set; }
    }

    private sealed class ListTranslateResponse
    {
        public List<string>? PinyinItems { get; set; }
        public List<string>? EnglishItems { get; set; }
    }

    /// <summary>
    /// Translates one page in a single call. A blank or whitespace pinyin or English value in the
    /// reply becomes null, so an absent lane and an empty lane look the same to callers.
    /// </summary>
    public async Task<PageTextResult> TranslatePageAsync(
        string text,
        bool wantPinyin,
        bool wantEnglish,
        string? language,
        string? pinyinHint,
        CancellationToken ct)
    {
        var body = new TranslateRequest
        {
            Text = text,
            // The client's CURRENT culture names the target.
            Language = language,
            WantPinyin = wantPinyin,
            WantEnglish = wantEnglish,
            // Route hint — see ILlmTextService.TranslatePageAsync.
            PinyinHint = pinyinHint,
        };

        var response = await _client.InvokeAsync<TranslateRequest, TranslateResponse>(
            EdgeFunctionNames.Translate, body, ct,
            // An empty page text is disclosed as PageText rather than as a
            // single paragraph.
            aiPurpose: string.IsNullOrWhiteSpace(text) ? AiPurpose.PageText : AiPurpose.SingleParagraph);

        // Normalize: the POST sends JSON null for absent targets, which the edge
        // function treats as "not requested" — but defend against a missing field anyway.
        return new PageTextResult(
            string.IsNullOrWhiteSpace(response.Pinyin) ? null : response.Pinyin,
            string.IsNullOrWhiteSpace(response.English) ? null : response.English);
    }

    private sealed class NormalizeRequest
    {
        public string? Text { get; set; }
        public string? Language { get; set; }
        public string? Provider { get; set; }
    }

    private sealed class NormalizeResponse
    {
        public string? Text { get; set; }
        public string? Language { get; set; }
    }

    /// <summary>
    /// One call a page, in order. A failed call or an empty reply gives that page an unsucceeded
    /// result and the rest go on; cancellation stops them all.
    /// </summary>
    public async Task<IReadOnlyList<NormalizedPageText>> NormalizePagesAsync(
        IEnumerable<(string? Text, string? Language)> pages,
        string? provider,
        CancellationToken ct,
        IProgress<int>? progress = null)
    {
        var results = new List<NormalizedPageText>();
        foreach (var (text, language) in pages)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var response = await _client.InvokeAsync<NormalizeRequest, NormalizeResponse>(
                    EdgeFunctionNames.NormalizePage,
                    new NormalizeRequest { Text = text, Language = language, Provider = provider },
                    ct,
                    aiPurpose: AiPurpose.PageText);
                results.Add(new NormalizedPageText(!string.IsNullOrWhiteSpace(response.Text), response.Text,
                    response.Language ?? language));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                results.Add(new NormalizedPageText(false, null, language));
            }
            progress?.Report(results.Count);
        }
        return results;
    }

    public async Task<ListTextResult> TranslateListAsync(
        IReadOnlyList<string> items,
        bool wantPinyin,
        bool wantEnglish,
        IReadOnlyList<string>? pinyinHints,
        string? language,
        CancellationToken ct)
    {
        // Chunk the list under ListBatchSize and merge the per-chunk
        // pinyin/translated vectors. One round trip per chunk either way
        // (either lane per chunk too) — callers that need both lanes use ONE
        // call here, never one translate + one cleanup call apiece.
        var pinyin = wantPinyin ? new List<string>(items.Count) : null;
        // Each lane list exists only when requested. Its null state decides both whether chunks
        // append to it and which result shape it yields.
        var english = wantEnglish ? new List<string>(items.Count) : null;

        // One call per chunk of at most ListBatchSize: 120 items go out as 50, 50 and 20, starting
        // at 0, 50 and 100. An empty list makes no call and returns empty arrays for each
        // requested lane.
        for (var start = 0; start < items.Count; start += ListBatchSize)
        {
            // Checked between chunks, so cancellation stops before the next call, and the chunks
            // merged so far are discarded with the exception.
            ct.ThrowIfCancellationRequested();
            var chunk = items.Skip(start).Take(ListBatchSize).ToList();
            var body = new ListTranslateRequest
            {
                Items = chunk,
                Language = language,
                WantPinyin = wantPinyin,
                WantEnglish = wantEnglish,
                // Keep pinyinHints aligned with the chunk.
                PinyinHints = pinyinHints?.Skip(start).Take(ListBatchSize).ToList(),
            };

            // PinyinList is named whenever pinyin is requested, including when English rides in
            // the same call.
            var response = await _client.InvokeAsync<ListTranslateRequest, ListTranslateResponse>(
                EdgeFunctionNames.Translate,
                body,
                ct,
                aiPurpose: wantPinyin ? AiPurpose.PinyinList : AiPurpose.TranslateList);

            // A reply that lacks a requested lane is padded with one empty string per chunk item,
            // so later chunks still line up with their items.
            if (pinyin is not null)
                pinyin.AddRange(response.PinyinItems ?? new(chunk.Select(_ => string.Empty)));
            if (english is not null)
                english.AddRange(response.EnglishItems ?? new(chunk.Select(_ => string.Empty)));
        }

        // An unrequested lane comes back non-productive with null items, unlike a requested lane
        // whose entries are empty strings.
        var pinyinResult = pinyin is null
            ? new ListTranslateResult(null, false)
            : ListTranslateResult.Productive([.. pinyin]);
        var englishResult = english is null
            ? new ListTranslateResult(null, false)
            : ListTranslateResult.Productive([.. english]);

        return new ListTextResult(pinyinResult, englishResult);
    }
}
