namespace AlmeBex.Services;

/// <summary>Checks for, downloads and applies app updates; the server can demand one before it lets the app sign in.</summary>
public partial interface IAppUpdateService
{
    /// <summary>Takes the user to the required update; <paramref name="reason"/> says which refusal asked for it.</summary>
    Task RequireUpdateAsync(string reason);
}

/// <summary>An update service that has nothing to offer.</summary>
public sealed partial class NullAppUpdateService : IAppUpdateService
{
    public static NullAppUpdateService Instance { get; } = new();

    public Task RequireUpdateAsync(string reason) => Task.CompletedTask;
}
