using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;
using AlmeBex.Helpers;

namespace AlmeBex.ViewModels;

public partial class CompositionWriteViewModel
{
    // ===== Pages (photograph) =====

    /// <summary>
    /// The shared add-pictures + transcribe flow: one picture per page, labelling is
    /// automatic — pictures go at the end of the book's photographed pages.
    /// </summary>
    [RelayCommand]
    private async Task AddPagesAsync(CancellationToken ct)
    {
        // Busy guard against a second run. With no picker there is nothing to pick from.
        if (IsBusy || _filePicker is null) return;

        var picked = await _filePicker.PickImagesAsync(ct);
        if (picked is not { Count: > 0 })
            return; // Cancelled — nothing to do.

        Busy("Saving the page…");
        // Pictures join the photographed pages at the end — #existing + 1.
        var existing = Pages.Count;
        foreach (var (source, index) in picked.Select((p, i) => (p, i)))
        {
            ct.ThrowIfCancellationRequested();
            // Numbers continue after the pages already held: with 2 pages and 3 picked, the new
            // ordinals are 3, 4 and 5.
            var ordinal = 1 + existing + index;
            string uploadedPath;
            await using (var image = File.OpenRead(source))
                uploadedPath = await _blobs.UploadAsync("compositions",
                    $"{_attempt!.Id}/page-{ordinal}{Path.GetExtension(source)}", image, "image/jpeg", ct);
            // Staged upload (I12) — the draft owns the picture from here now.
            if (_attempt.Id != Guid.Empty)
            {
                _attempt.PageBlobPaths = [.. _attempt.PageBlobPaths, uploadedPath];
                await _compositions.UpdateAsync(_attempt, ct);
            }
            PictureUris.Add(await DisplayUriAsync(uploadedPath, ct));
            Pages.Add(new PendingPage(source, ordinal));
            RecountUnits();
        }
        // Transcribe the staged pictures; the boxes land as the reading comes back.
        await TranscribeCoreAsync(ct, draftWhenDone: true);
        // Set only after transcription returns, so the sidebar doesn't react while pictures are
        // still uploading.
        HasPictures = PictureUris.Count > 0;
    }

    /// <summary>The image cache's copy of a stored picture, as a file URI the image control takes.</summary>
    private async Task<string> DisplayUriAsync(string blobPath, CancellationToken ct) =>
        (_imageCache is null ? null : await _imageCache.GetImageSourceAsync(blobPath, ct)) ?? blobPath;
}
