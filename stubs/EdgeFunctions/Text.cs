// Local stand-in for the product's edge functions: the deterministic text answers of comprehension-check, scale-oral-feedback, assess-composition, explain-worksheet and the assistant chat, computed from the request alone.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EdgeFunctions;

public static partial class Text
{
    public static bool HasHan(string? s) => s is not null && HanChar().IsMatch(s);

    /// <summary>Words of the text; Chinese text counts each Han character as a word.</summary>
    public static string Normalize(string? s) =>
        string.Join('\n', Regex.Replace((s ?? "").Replace("\r\n", "\n"), @"\n\s*\n(\s*\n)+", "\n\n").Split('\n')
            .Select(line => Regex.Replace(line.Trim(), @"[ \t]{2,}", " "))).Trim();

    public static List<string> Words(string? s) =>
        [.. (HasHan(s) ? HanChar() : Word()).Matches(s ?? "").Select(m => m.Value)];

    public static List<string> Sentences(string? s) =>
        [.. SentenceEnd().Split(s ?? "").Select(x => x.Trim()).Where(x => x.Length > 0)];

    /// <summary>The most frequent words (Han characters, or words of four letters or more), ties in text order.</summary>
    public static List<string> Keywords(string? s, int n) =>
        [.. Words(s).Where(w => HasHan(w) || w.Length >= 4).Select(w => w.ToLowerInvariant())
            .GroupBy(w => w).OrderByDescending(g => g.Count()).Take(n).Select(g => g.Key)];

    /// <summary>Extractive summary: the n sentences richest in frequent words, in text order.</summary>
    public static string Summarise(string? s, int n)
    {
        var freq = Words(s).GroupBy(w => w.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Count());
        var sentences = Sentences(s);
        var best = sentences.Select((x, i) => (i, score: Words(x).Sum(w => freq[w.ToLowerInvariant()]) / (double)(Words(x).Count + 1)))
            .OrderByDescending(t => t.score).Take(n).Select(t => t.i).Order();
        return string.Join(" ", best.Select(i => sentences[i]));
    }

    /// <summary>Cloze questions: one per sentence, its longest word blanked, three other words of the text as distractors.</summary>
    public static object Comprehension(JsonNode req)
    {
        var text = (string?)req["text"] ?? "";
        var count = (int?)req["questionCount"] ?? 3;
        var all = Words(text).Select(w => w.ToLowerInvariant()).Distinct().ToList();
        var questions = new List<object>();
        foreach (var sentence in Sentences(text))
        {
            if (questions.Count >= count) break;
            var answer = Words(sentence).OrderByDescending(w => w.Length).FirstOrDefault()?.ToLowerInvariant();
            if (answer is null) continue;
            var distractors = all.Where(w => w != answer).OrderBy(w => Math.Abs(w.Length - answer.Length)).Take(3).ToList();
            if (distractors.Count < 3) continue;
            var options = distractors.Append(answer).Order(StringComparer.Ordinal).ToList();
            var prompt = Regex.Replace(sentence, Regex.Escape(answer), "_____", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
            questions.Add(new { prompt = "Fill in the blank: " + prompt, options, correctIndex = options.IndexOf(answer), skill = "detail" });
        }
        return new { questions };
    }

    /// <summary>Scores the learner's turns against targets that grow with the rung.</summary>
    public static object OralFeedback(JsonNode req)
    {
        var turns = req["turns"]?.AsArray() ?? [];
        var learner = turns.Where(t => (string?)t?["speaker"] != "assistant").Select(t => (string?)t?["text"] ?? "").ToList();
        var words = learner.SelectMany(Words).Select(w => w.ToLowerInvariant()).ToList();
        if (words.Count == 0) return new { feedback = Array.Empty<object>(), model = "local-stand-in" };
        var target = 4 + 2 * ((int?)req["rung"] ?? 0);
        var context = turns.Where(t => (string?)t?["speaker"] == "assistant").Select(t => (string?)t?["text"]).Append((string?)req["pageText"])
            .SelectMany(Words).Select(w => w.ToLowerInvariant()).ToHashSet();
        var distinct = words.Distinct().Count();
        var perTurn = words.Count / (double)learner.Count(t => Words(t).Count > 0);
        var overlap = words.Count(context.Contains) / (double)words.Count;
        static string Band(double v, double at, double above) => v >= above ? "AboveRung" : v >= at ? "AtRung" : "BelowRung";
        return new
        {
            feedback = new object[]
            {
                new { area = "vocabulary", band = Band(distinct, target, 2 * target), evidence = $"Used {distinct} different words, e.g. {string.Join(", ", words.Distinct().OrderByDescending(w => w.Length).Take(3))}." },
                new { area = "structure", band = Band(perTurn, target, 1.5 * target), evidence = $"Longest answer: \"{learner.MaxBy(t => Words(t).Count)}\"" },
                new { area = "coherence", band = Band(overlap, 0.25, 0.5), evidence = $"{overlap * 100:0}% of the words echo the page or the questions." },
            },
            model = "local-stand-in",
        };
    }

    /// <summary>Counts units and sentences, flags sentences without end punctuation and doubled words.</summary>
    public static object CompositionReview(JsonNode req)
    {
        var transcript = (string?)req["transcript"] ?? "";
        var han = HasHan(transcript);
        var units = Words(transcript).Count;
        var sentences = Sentences(transcript);
        var findings = new List<object>();
        var lastChar = transcript.TrimEnd().LastOrDefault();
        if (units > 0 && !".!?。！？".Contains(lastChar))
            findings.Add(new { category = "punctuation", excerpt = sentences[^1], charOffset = transcript.LastIndexOf(sentences[^1], StringComparison.Ordinal), explanation = "The last sentence has no end mark.", suggestion = han ? "。" : ".", confidence = "high" });
        foreach (Match m in DoubledWord().Matches(transcript))
            findings.Add(new { category = "repetition", excerpt = m.Value, charOffset = m.Index, explanation = $"\"{m.Groups[1].Value}\" is written twice.", suggestion = m.Groups[1].Value, confidence = "medium" });
        var expected = Math.Max(1, (int?)req["schoolYear"] ?? 1) * (han ? 50 : 20);
        var titleWords = Words((string?)req["title"]).Select(w => w.ToLowerInvariant()).ToHashSet();
        return new
        {
            stage = "composition",
            summary = $"{units} {(han ? "characters" : "words")} in {sentences.Count} sentences.",
            findings,
            criteria = new object[]
            {
                new { key = "length", state = units >= expected ? "yes" : "no", note = $"{units} of about {expected} expected." },
                new { key = "on_topic", state = Words(transcript).Any(w => titleWords.Contains(w.ToLowerInvariant())) ? "yes" : "no", note = (string?)null },
            },
            facts = new { unitCount = units, countsCharacters = han, descriptionSentenceCount = sentences.Count },
            needsParentReview = findings.Count > 0,
        };
    }

    /// <summary>Walks the worksheet line by line: each tutor turn in the history moves one line on.</summary>
    public static string WorksheetReply(string worksheet, JsonNode req)
    {
        var lines = worksheet.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return "I could not read any text on this worksheet. Could you take a clearer photo?";
        var history = req["history"]?.AsArray() ?? [];
        var step = history.Count(t => (string?)t?["role"] == "tutor");
        var lastUser = history.LastOrDefault(t => (string?)t?["role"] == "student")?["content"];
        var prefix = lastUser is null ? "" : $"You said: \"{lastUser}\". ";
        if (step >= lines.Count) return prefix + "That was the last part of the worksheet. Well done!";
        return (string?)req["helpStyle"] == "beginner"
            ? $"{prefix}Let's look at this part: \"{lines[step]}\". What is it asking you to do?"
            : $"{prefix}Part {step + 1} of {lines.Count}: \"{lines[step]}\". Key words on the sheet: {string.Join(", ", Keywords(worksheet, 3))}.";
    }

    public static string AssistantReply(string message, string? attachmentText)
    {
        var reply = $"You wrote {Words(message).Count} words; key words: {string.Join(", ", Keywords(message, 3))}.";
        return string.IsNullOrWhiteSpace(attachmentText) ? reply : $"{reply} The attachment reads: \"{Summarise(attachmentText, 2)}\"";
    }

    [GeneratedRegex(@"\p{IsCJKUnifiedIdeographs}")]
    private static partial Regex HanChar();

    [GeneratedRegex(@"\p{L}[\p{L}'’-]*")]
    private static partial Regex Word();

    [GeneratedRegex(@"(?<=[.!?。！？])")]
    private static partial Regex SentenceEnd();

    [GeneratedRegex(@"\b(\p{L}+)\s+\1\b", RegexOptions.IgnoreCase)]
    private static partial Regex DoubledWord();
}
