namespace AlmeBex.Core.Navigation;

/// <summary>Remembers a view's last selection per user.</summary>
public interface IViewSelectionMemory
{
    void Remember<T>(Guid userId, T selection) where T : class;

    T? Recall<T>(Guid userId) where T : class;
}
