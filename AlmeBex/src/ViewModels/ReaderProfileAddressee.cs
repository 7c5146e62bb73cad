namespace AlmeBex.ViewModels;

/// <summary>Whom the reader-profile form speaks to: the reader filling it in for themselves, or a grown-up answering for them.</summary>
public enum ReaderProfileAddressee
{
    Self,
    Guardian,
}
