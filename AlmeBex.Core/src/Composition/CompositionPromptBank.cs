/*
 * Holds a checked, read-only list of composition prompts. Default lazily builds one shared bank
 * from an embedded TSV resource, and the constructor checks every prompt before storing the list.
 */
namespace AlmeBex.Core.Composition;

public sealed class CompositionPromptBank
{
    private const string EmbeddedResource = "AlmeBex.Core.Data.composition-prompts.tsv";
    /// <summary>
    /// Lazy runs the factory once, on the first read of Default; if it throws, that exception is
    /// cached and rethrown on each later read.
    /// </summary>
    private static readonly Lazy<CompositionPromptBank> Shared =
        new(() => Standard.Disposables.Using(() => typeof(CompositionPromptBank).Assembly.GetManifestResourceStream(EmbeddedResource), stream =>
        {
            // A missing resource name gives a null stream, which this check rejects.
            Contract.Requires(stream is not null);
            using var reader = new StreamReader(stream);
            return new CompositionPromptBank(CompositionPromptTsvReader.Read(reader));
        }));
    private readonly IReadOnlyList<CompositionPrompt> prompts;

    public CompositionPromptBank(IEnumerable<CompositionPrompt> prompts)
    {
        // Copying once to an array means the checks and the stored list see the same items.
        var validated = Contract.RequiresNotNull(prompts).ToArray();

        foreach (var prompt in validated)
        {
            Contract.RequiresNotNull(prompt);
            Contract.RequiresNotEmpty(prompt.Key);
            Contract.RequiresNotEmpty(prompt.Language);
            Contract.RequiresNotEmpty(prompt.Title);
            Contract.RequiresNotEmpty(prompt.Brief);
            Contract.RequiresNotEmpty(prompt.BriefEnglish);
            // Years start at 1; a prompt for a single year has YearMin equal to YearMax.
            Contract.Requires(prompt.YearMin >= 1);
            Contract.Requires(prompt.YearMax >= prompt.YearMin);
            Contract.Requires(prompt.MinUnits >= 0);
        }

        // Keys must be unique: two prompts both keyed "a" give 1 distinct key against 2 items and
        // fail.
        Contract.Requires(validated.Select(prompt => prompt.Key).Distinct().Count() == validated.Length);
        this.prompts = validated;
    }

    public static CompositionPromptBank Default => Shared.Value;
    public IReadOnlyList<CompositionPrompt> All => this.prompts;
    /// <summary>
    /// Rebuilt on every read: each language once, in sorted order.
    /// </summary>
    public IReadOnlyList<string> Languages => this.prompts.Select(prompt => prompt.Language).Distinct().Order().ToArray();
}
