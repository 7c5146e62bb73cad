using AlmeBex.Core.Navigation;

namespace AlmeBex.Services;

/// <summary>Routes tapped pushes to the screen they name, once the shell has attached a router.</summary>
public interface IDeepLinkNavigator
{
    void HandlePushOpen(IReadOnlyDictionary<string, string> data);

    void SetRouter(Action<DeepLink, IReadOnlyDictionary<string, string>> router);

    void ClearRouter();
}
