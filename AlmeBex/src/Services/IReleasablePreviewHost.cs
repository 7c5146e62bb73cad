namespace AlmeBex.Services;

/// <summary>A view (model) holding a regenerable preview image it can drop while the app is in the background.</summary>
public interface IReleasablePreviewHost
{
    void ReleasePreviewImage();

    void RestorePreviewImage();
}

/// <summary>A report picker whose picked image is sized for print.</summary>
public interface IReportAttachmentPicker
{
    Microsoft.UI.Xaml.Controls.Image? DisplayImage { get; }
}
