/*
 * Supplies the texts of dialogs and prompts as static properties, each passing a resource key and
 * its English text to L. As expression-bodied properties, they call L again on every read, so
 * nothing is cached here.
 */
namespace AlmeBex;

/// <summary>The texts of the dialogs and prompts in Views.</summary>
public static partial class Strings
{
    /// <summary>
    /// OkButton and Common_OK use separate keys with the same English text, so callers choose one
    /// by name and each key stays separate.
    /// </summary>
    public static string OkButton => L("OkButton", "OK");
    public static string Common_OK => L("Common_OK", "OK");
    /// <summary>
    /// This is also the close button text of the dialogs that DialogHelper.ShowAsync builds.
    /// </summary>
    public static string CancelButton => L("CancelButton", "Cancel");
    public static string SubmitButton => L("SubmitButton", "Submit");
    public static string AssignCreate => L("AssignCreate", "Create");
    public static string TransferAndRemove => L("TransferAndRemove", "Move to a new household and remove");

    public static string MyAlmeBexHistory => L("MyAlmeBexHistory", "My AlmeBex history");
    public static string Restore => L("Restore", "Restore");
    /// <summary>
    /// These are the body, load-failure, preview-progress and no-change texts for restoring the
    /// library to an earlier point.
    /// </summary>
    public static string RestoreLibraryBody => L("RestoreLibraryBody", "Pick a point in time to bring your library back to. Books added since then stay.");
    public static string NoLibraryRestoreDetails => L("NoLibraryRestoreDetails", "The library's history couldn't be loaded. Try again in a moment.");
    public static string PreviewingRestoredVersion => L("PreviewingRestoredVersion", "Working out what would change…");
    public static string NoChangesFromLatest => L("NoChangesFromLatest", "Nothing would change: this is how your library is now.");

    public static string ReportFolderTitle => L("ReportFolderTitle", "Report this folder");
    public static string ReportFeedTitle => L("ReportFeedTitle", "Report this feed");
    /// <summary>
    /// This body follows either report title above, so it does not name a folder or a feed.
    /// </summary>
    public static string ReportKeyBody => L("ReportKeyBody", "Tell us if something here shouldn't be shared. We look at every report.");

    /// <summary>
    /// These are the title, prompt, three reasons, note placeholder and privacy hint of the AI
    /// reply report, followed by its pick-a-reason, send-failure and thank-you texts.
    /// </summary>
    public static string AiReportTitle => L("AiReportTitle", "Report this AI reply");
    public static string AiReportBody => L("AiReportBody", "What is wrong with this reply?");
    public static string AiReportReasonInaccurate => L("AiReportReasonInaccurate", "It's wrong");
    public static string AiReportReasonHarmfulOrUnsafe => L("AiReportReasonHarmfulOrUnsafe", "It's harmful or unsafe");
    public static string AiReportReasonOther => L("AiReportReasonOther", "Something else");
    public static string AiReportNotePlaceholder => L("AiReportNotePlaceholder", "Anything else we should know (optional)");
    public static string AiReportPrivacyHint => L("AiReportPrivacyHint", "The reply and the messages just before it are sent with your report.");
    public static string AiReportPickReason => L("AiReportPickReason", "Pick a reason first.");
    public static string AiReportSendFailed => L("AiReportSendFailed", "The report couldn't be sent. Check your connection and try again.");
    public static string AiReportSubmittedTitle => L("AiReportSubmittedTitle", "Thanks for telling us");
    public static string AiReportSubmittedBody => L("AiReportSubmittedBody", "We'll look at this reply.");
    /// <summary>
    /// The prefix already ends in a colon, so a caller adds only the reference itself.
    /// </summary>
    public static string AiReportReferencePrefix => L("AiReportReferencePrefix", "Reference:");

    /// <summary>The app's version, as sent with reports.</summary>
    public static string AppVersion => typeof(Strings).Assembly.GetName().Version?.ToString() ?? "0.0.0";
}
