namespace AlmeBex.Core.CloudBackend.Enrichment;

/// <summary>Names of the edge functions the client calls by constant.</summary>
public static class EdgeFunctionNames
{
    public const string Translate = "almebex-translate";
    public const string NormalizePage = "almebex-normalize-page";
    public const string ShareBook = "almebex-share-book";
    public const string SummarizeBook = "almebex-summarize-book";
    public const string SummarizeChapter = "almebex-summarize-chapter";
}
