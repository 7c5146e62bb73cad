using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Models
{
    public class Analysis
    {
        /// <summary>
        /// SessionId is the key, so a session holds at most one analysis, and it shares the
        /// session's id.
        /// </summary>
        [Key]
        public Guid SessionId { get; set; }

        public double OverallScorePct { get; set; }

        public int WordsExpected { get; set; }

        public int WordsCorrect { get; set; }

        public int WordsMissed { get; set; }

        public int WordsSubstituted { get; set; }

        public int WordsInserted { get; set; }

        public string? TranscriptJson { get; set; }

        public string? AlignmentJson { get; set; }

        public DateTimeOffset GeneratedAt { get; set; }

        public string? AnalysisAppVersion { get; set; }

        /// <summary>
        /// Non-null only for a "Read what you can" partial read: how many of this read's own
        /// reference span's words the learner was actually prompted to attempt.
        /// </summary>
        public int? PartialWordsAttempted { get; set; }

        /// <summary>
        /// Non-null only alongside <see cref="PartialWordsAttempted"/> - this read's own
        /// reference span's total word count.
        /// </summary>
        public int? PartialWordsTotal { get; set; }

        /// <summary>
        /// Both values must be set for a read to count as partial. A row with only one of them is
        /// treated as a full read.
        /// </summary>
        public bool IsPartialRead => PartialWordsAttempted.HasValue && PartialWordsTotal.HasValue;
        /// <summary>
        /// OralReadAloudSaver always writes "span" here.
        /// </summary>
        public string ReferenceScope { get; set; }
    }
}
