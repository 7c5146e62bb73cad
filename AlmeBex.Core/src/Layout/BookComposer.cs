namespace AlmeBex.Core.Layout;

/// <summary>How far a composition sheet has come: drafted, or ready to be generated.</summary>
public enum BookCompositionStage
{
    Draft,
    GenerationReady,
}

/// <summary>Composes the printable composition sheet.</summary>
public static class BookComposer
{
    /// <summary>The stage of a sheet whose plan is complete and can be generated.</summary>
    public const BookCompositionStage GenerationReady = BookCompositionStage.GenerationReady;
}
