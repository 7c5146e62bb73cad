namespace AlmeBex.Core.Security;

/// <summary>The app's own lock screen.</summary>
public interface IAppLockService
{
}
