// Local stand-in for the product's edge functions (POST /functions/v1/<name>, Bearer token): transcribe-audio, tts-proxy, zen-ocr, assess-handwriting, assess-composition, explain-worksheet, comprehension-check, scale-oral-feedback, almebex-translate, almebex-share-book, zen-enrich, zen-seed-examples, ai_content_reports, admin-reassign-activity, invite-dependant, apple-subscriptions, app-web-handoff and the assistant.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using AlmeBex.Core.Text;
using AlmeBex.Core.Text.Lexicon;
using AlmeBex.Core.Text.Segmentation;
using EdgeFunctions;

var builder = WebApplication.CreateBuilder(args);
// --urls / ASPNETCORE_URLS override; the default listens on loopback only.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:54321");
var app = builder.Build();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var nodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
// The assistant's conversations, one list per account (the bearer token's sub).
var accounts = new ConcurrentDictionary<string, ConcurrentDictionary<string, Conversation>>();
// The local database admin-reassign-activity, almebex-share-book and invite-dependant change, as the app's setting names it.
var database = builder.Configuration["CloudBackend:Supabase:Url"] ?? "Host=127.0.0.1;Port=5432;Database=almebex;Username=almebex;Password=almebex";
IResult Json(object value, int status = 200) => Results.Json(value, json, statusCode: status);
IResult Error(int status, string error, string message) => Json(new { error, message }, status);
static byte[] B64(JsonNode? n) => Convert.FromBase64String((string?)n ?? "");
static string Norm(string? s) => Regex.Replace(s ?? "", @"\s+", "").ToLowerInvariant();

app.Use(async (ctx, next) =>
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (ctx.Request.Path.StartsWithSegments("/functions/v1") && !(auth.StartsWith("Bearer ") && auth.Length > 7))
    {
        await Error(401, "unauthorized", "A Bearer token is required.").ExecuteAsync(ctx);
        return;
    }
    try { await next(ctx); }
    catch (Exception ex)
    {
        // A malformed request is 400, input a tool refuses (IOException) 422, anything else (a missing binary) 500.
        app.Logger.LogWarning(ex, "edge function failed");
        var (status, error) = ex switch
        {
            JsonException or FormatException or InvalidOperationException or ArgumentException => (400, "bad_request"),
            IOException => (422, "unprocessable"),
            _ => (500, "tool_failed"),
        };
        await Error(status, error, ex.Message).ExecuteAsync(ctx);
    }
});

app.MapPost("/functions/v1/{name}", async (string name, HttpRequest http) =>
{
    var req = (http.ContentLength ?? 1) == 0 ? new JsonObject() : await JsonNode.ParseAsync(http.Body, nodeOptions) ?? new JsonObject();
    switch (name)
    {
        case "transcribe-audio":
            var (text, words) = await Tools.TranscribeAsync(B64(req["audioBase64"]), (string?)req["fileName"]);
            return Json(new { text, segments = words.Select((w, i) => new { text = i == 0 ? w.Word : " " + w.Word, start = w.Start, end = w.End }) });
        case "tts-proxy":
            var say = (string?)req["text"];
            return string.IsNullOrWhiteSpace(say) ? Error(400, "empty_text", "Nothing to say.") : Results.File(await Tools.SpeakAsync(say), "audio/wav");
        case "zen-ocr":
            return Json(new { text = await Tools.OcrAsync(B64(req["imageBase64"]), (string?)req["language"]), warnings = Array.Empty<string>() });
        case "assess-handwriting":
            return Json(await AssessHandwritingAsync(req));
        case "assess-composition" when (string?)req["stage"] == "transcribe":
            var pages = new List<object>();
            var transcript = new List<string>();
            foreach (var page in req["pages"]?.AsArray() ?? [])
            {
                var read = await Tools.OcrAsync(B64(page?["data"]), (string?)req["language"]);
                transcript.Add(read);
                pages.Add(new { pageNumber = (int?)page?["pageNumber"], text = read, confidence = read.Length > 0 ? "medium" : "low" });
            }
            var all = string.Join("\n\n", transcript);
            return Json(new { stage = "transcribe", language = (string?)req["language"], pages, transcript = all, unitCount = Text.Words(all).Count, orderUncertain = false });
        case "assess-composition":
            return Json(Text.CompositionReview(req));
        case "explain-worksheet":
            var sheet = (string?)req["ocrText"];
            if (string.IsNullOrWhiteSpace(sheet)) sheet = await Tools.OcrAsync(B64(req["imageBase64"]), (string?)req["uiLanguage"]);
            return Json(new { reply = Text.WorksheetReply(sheet, req) });
        case "comprehension-check":
            return Json(Text.Comprehension(req));
        case "scale-oral-feedback":
            return Json(Text.OralFeedback(req));
        case "almebex-translate":
            // No translation engine here: the English lane echoes its source. Pinyin (the caller's hint when given) is read
            // from the CC-CEDICT index the core ships, as the reading page reads it: one syllable a Han character.
            bool wantPinyin = (bool?)req["wantPinyin"] ?? false, wantEnglish = (bool?)req["wantEnglish"] ?? false;
            var pinyinIndex = PinyinIndex.FromService(new OfflinePinyinService());
            string Pinyin(string? text) => string.Join(' ', Scripts.HanRuns(text).SelectMany(pinyinIndex.Words)
                .SelectMany(w => w.Reading?.Split(' ') is { } s && s.Length == w.Word.Length ? s : [w.Reading ?? w.Word]));
            if (req["items"] is JsonArray items)
            {
                var list = items.Select(i => (string?)i ?? "").ToList();
                var hints = req["pinyinHints"]?.AsArray().Select(h => (string?)h).ToList();
                return Json(new
                {
                    pinyinItems = wantPinyin ? list.Select((s, i) => hints?.ElementAtOrDefault(i) ?? Pinyin(s)) : null,
                    englishItems = wantEnglish ? list : null,
                });
            }
            var source = (string?)req["text"] ?? (string?)req["chinese"];
            return Json(new { pinyin = wantPinyin ? (string?)req["pinyinHint"] ?? Pinyin(source) : null, english = wantEnglish ? source : null });
        case "almebex-normalize-page":
            // No model here: the page's lines are trimmed, runs of spaces closed up and blank-line runs cut to one.
            return Json(new { text = Text.Normalize((string?)req["text"]), language = (string?)req["language"] });
        case "almebex-share-book":
            return Json(await ShareBook.ShareAsync(database, http.Headers.Authorization.ToString()["Bearer ".Length..], req));
        case "zen-enrich":
            // No metadata sources or model here: nothing is found, and the book is left for review.
            return Json(new { success = false, confidence = 0, source = "local", needsReview = true, fields = new { } });
        case "zen-seed-examples":
            return Json(new { ok = true, seeded = 0, templates = 0, reason = "library_already_populated" });
        case "ai_content_reports":
            var reportId = Guid.NewGuid();
            app.Logger.LogInformation("AI content report {Id}: {Report}", reportId, req.ToJsonString());
            return Json(new { reportId, reference = "AIR-" + reportId.ToString("N")[..8].ToUpperInvariant() });
        case "admin-reassign-activity":
            var (moved, body) = await Reassign.MoveAsync(database, http.Headers.Authorization.ToString()["Bearer ".Length..], req);
            return Json(body, moved);
        case "invite-dependant":
            return Json(await Invites.InviteAsync(database,
                app.Configuration["MailFolder"] ?? Path.Combine(Path.GetTempPath(), "almebex-mail"),
                http.Headers.Authorization.ToString()["Bearer ".Length..], (int?)req["intendedRole"] ?? 0, (string?)req["emailInvite"]));
        case "apple-subscriptions":
            // No App Store here: no transaction resolves, so nothing is ever linked or granted.
            return Error(422, "invalid_transaction", "The App Store is not reachable from this server.");
        case "app-web-handoff":
            return Error(503, "not_configured", "There is no web app behind this server.");
        default:
            return Error(404, "not_found", $"No edge function '{name}'.");
    }
});

// The assistant: chat on POST without action, the rest by ?action=list|rename|delete|upload|attachment|history.
app.MapMethods("/functions/v1/assistant", ["GET", "POST", "DELETE"], async (HttpRequest http) =>
{
    var conversations = accounts.GetOrAdd(Invites.Subject(http.Headers.Authorization.ToString()["Bearer ".Length..]), _ => new());
    var id = http.Query["conversationId"].ToString();
    conversations.TryGetValue(id, out var conv);
    object Att(Attachment a) => new { id = a.Id, name = a.Name, size = a.Bytes.LongLength, kind = a.Mime.StartsWith("image/") ? "image" : "file", mime = a.Mime };
    switch (http.Query["action"].ToString())
    {
        case "list":
            var limit = int.TryParse(http.Query["limit"], out var l) ? l : 50;
            return Json(conversations.Values.OrderByDescending(c => c.LastMessageAt).Take(limit)
                .Select(c => new { id = c.Id, title = c.Title, lastMessageAt = c.LastMessageAt, preview = c.Turns.LastOrDefault()?.Text is { } t ? t[..Math.Min(80, t.Length)] : "" }).ToList());
        case "rename":
            if (conv is null) return Results.NotFound();
            conv.Title = (string?)(await JsonNode.ParseAsync(http.Body, nodeOptions))?["title"] ?? conv.Title;
            return Results.Ok();
        case "delete":
            return conversations.TryRemove(id, out _) ? Results.Ok() : Results.NotFound();
        case "upload":
            var file = (await http.ReadFormAsync()).Files["file"];
            if (file is null) return Error(400, "no_file", "The form has no part named file.");
            conv ??= conversations.GetOrAdd(id.Length > 0 ? id : Guid.NewGuid().ToString(), key => new Conversation(key));
            using (var buffer = new MemoryStream())
            {
                await file.CopyToAsync(buffer);
                var added = new Attachment(Guid.NewGuid().ToString(), file.FileName, file.ContentType ?? "application/octet-stream", buffer.ToArray());
                lock (conv) conv.Files.Add(added);
                return Json(new { conversationId = conv.Id, attachments = new[] { Att(added) } });
            }
        case "attachment":
            var found = conv?.Files.FirstOrDefault(a => a.Id == http.Query["attachmentId"]);
            return found is null ? Results.NotFound() : Results.File(found.Bytes, found.Mime, found.Name);
        case "history":
            return Json(new { messages = conv?.Turns.Select(t => new { role = t.Role, content = t.Text, attachments = t.Attachments.Select(Att) }) ?? [] });
    }
    var req = await JsonNode.ParseAsync(http.Body, nodeOptions) ?? new JsonObject();
    var message = (string?)req["message"] ?? "";
    // An instruction asking for bare JSON (the book editor's details) is answered with that JSON alone.
    if (Text.RequestedJson(message) is { } asked) return Json(new { conversationId = (string?)req["conversationId"] ?? "", reply = asked });
    conversations.TryGetValue((string?)req["conversationId"] ?? "", out conv);
    conv ??= conversations.GetOrAdd(Guid.NewGuid().ToString(), key => new Conversation(key) { Title = message[..Math.Min(40, message.Length)] });
    var ids = req["attachmentIds"]?.AsArray().Select(i => (string?)i).ToHashSet() ?? [];
    var attached = conv.Files.Where(a => ids.Contains(a.Id)).ToList();
    var readable = new List<string>();
    foreach (var a in attached)
        readable.Add(a.Mime.StartsWith("image/") ? await Tools.OcrAsync(a.Bytes, null) : a.Mime.StartsWith("text/") ? System.Text.Encoding.UTF8.GetString(a.Bytes) : "");
    var reply = Text.AssistantReply(message, string.Join("\n", readable));
    var actionPlanJson = LibraryPlans.FromRequest(message, (string?)req["clientActions"]);
    lock (conv)
    {
        conv.Turns.Add(new Turn("user", message, attached));
        conv.Turns.Add(new Turn("assistant", reply, []));
        conv.LastMessageAt = DateTimeOffset.UtcNow;
    }
    return Json(new { conversationId = conv.Id, reply, actionPlanJson });
});

app.Run();

async Task<object> AssessHandwritingAsync(JsonNode req)
{
    var read = new List<string>();
    foreach (var image in req["images"]?.AsArray() ?? [])
        read.Add(await Tools.OcrAsync(B64(image?["data"]), (string?)req["language"]));
    var page = Norm(string.Join(" ", read));
    var words = req["words"]?.AsArray() ?? [];
    int Times(JsonNode? w) => Norm((string?)w?["text"]) is { Length: > 0 } t ? Regex.Count(page, Regex.Escape(t)) : 0;
    if (req["mode"] is not null)
    {
        // Spelling practice: a word is right when it appears as often as it was meant to be written.
        var reps = Math.Max(1, (int?)req["expectedRepetitions"] ?? 1);
        var results = words.Select(w => (w, n: Math.Min(Times(w), reps))).Select(x => new
        {
            wordId = (string?)x.w?["id"], found = x.n > 0, isCorrect = x.n == reps, correctnessMark = 100.0 * x.n / reps,
            suggestion = x.n > 0 ? null : $"\"{x.w?["text"]}\" was not found on the page.",
            confidence = x.n > 0 ? "medium" : "low", transcription = x.n > 0 ? (string?)x.w?["text"] : "",
        }).ToList();
        return new { results, overallMark = results.Count > 0 ? results.Average(r => r.correctnessMark) : (double?)null, feedback = $"Found {results.Count(r => r.found)} of {results.Count} words." };
    }
    var notes = $"Read {read.Count} page(s).";
    if (words.Count > 0)
    {
        // School test with its question list: each listed word found on the pages counts one mark.
        var marked = words.Select(w => new { ordinal = (int?)w?["ordinal"] ?? 0, isCorrect = Times(w) > 0, transcription = Times(w) > 0 ? (string?)w?["text"] : "", confidence = "medium" }).ToList();
        return new { marksAwarded = marked.Count(m => m.isCorrect), marksTotal = words.Count, scoreConfidence = "medium", words = marked, notes };
    }
    // School test without a list: the printed score, as "7/10" or "7 out of 10".
    var score = Regex.Match(string.Join(" ", read), @"(\d+(?:\.\d+)?)\s*(?:/|out of)\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
    return score.Success
        ? new { marksAwarded = decimal.Parse(score.Groups[1].Value, CultureInfo.InvariantCulture), marksTotal = decimal.Parse(score.Groups[2].Value, CultureInfo.InvariantCulture), scoreConfidence = "medium", notes }
        : (object)new { scoreConfidence = "none", notes };
}

record Attachment(string Id, string Name, string Mime, byte[] Bytes);

record Turn(string Role, string Text, List<Attachment> Attachments);

class Conversation(string id)
{
    public string Id { get; } = id;
    public string Title { get; set; } = "";
    public DateTimeOffset LastMessageAt { get; set; } = DateTimeOffset.UtcNow;
    public List<Turn> Turns { get; } = [];
    public List<Attachment> Files { get; } = [];
}
