namespace AlmeBex.Services;

/// <summary>Shows short in-app messages, by message id.</summary>
public interface IToastService
{
    void Show(string messageId);
}

/// <summary>Ids of the in-app messages <see cref="IToastService"/> shows.</summary>
public static class InAppMessageIds
{
    public const string ShellNavigateFailed = "shell.navigate-failed";
}
