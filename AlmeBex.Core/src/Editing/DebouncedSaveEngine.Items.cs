namespace AlmeBex.Core.Editing;

public sealed partial class DebouncedSaveEngine<TItem>
{
    /// <summary>Debounces an edit to one item: it joins the dirty set and owes a save at the next flush.</summary>
    public void Touched(TItem item, Action stop, Action start) =>
        Touched(() =>
        {
            this.dirtyItems.Add(item);
            this.DirtyItemCount = this.dirtyItems.Count;
            return (false, true);
        }, stop, start);
}
