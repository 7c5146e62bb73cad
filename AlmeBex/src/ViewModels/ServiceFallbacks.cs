/*
 * Static accessors that each fetch one registered service from ServiceLocator, for view models
 * built without that service passed in. Every accessor is expression-bodied, so each read calls
 * ServiceLocator again instead of keeping an instance. Whether two reads return the same object
 * depends on how the service was registered.
 */
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Reassign;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Oral;
using AlmeBex.Core.Localization;

namespace AlmeBex.ViewModels;

// The app's registrations, for view models built without one of their services.

public static class OralServices
{
    public static IOralFeedbackService Feedback => ServiceLocator.GetRequiredService<IOralFeedbackService>();
}

public static class ReassignServices
{
    public static IActivityReassignService Reassign => ServiceLocator.GetRequiredService<IActivityReassignService>();
}

public static class CloudServices
{
    public static IUserRepository Users => ServiceLocator.GetRequiredService<IUserRepository>();
    public static IBlobStorageService Blobs => ServiceLocator.GetRequiredService<IBlobStorageService>();
    public static ISessionRepository Sessions => ServiceLocator.GetRequiredService<ISessionRepository>();
}

public static class PageServices
{
    public static IPageRepository Pages => ServiceLocator.GetRequiredService<IPageRepository>();
}

public static class ImageCacheServices
{
    public static IImageCache Cache => ServiceLocator.GetRequiredService<IImageCache>();
}

public static class LanguageServiceFactory
{
    /// <summary>
    /// Resolves through ServiceLocator like the properties above; whether the result is a new
    /// instance depends on the registration, not on this method.
    /// </summary>
    public static ILanguageService CreateForCurrentPlatform() => ServiceLocator.GetRequiredService<ILanguageService>();
}
