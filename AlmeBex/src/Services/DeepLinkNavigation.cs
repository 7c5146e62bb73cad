using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.Core.Navigation;
using AlmeBex.Views;

namespace AlmeBex.Services;

/// <summary>
/// Maps a normalized <see cref="DeepLink"/> (brief §15.9) onto the shell the
/// back gesture promises (brief §15.8): each destination lands on a freshly
/// built Library and rides one entry above it, so "back" pops to the Library
/// and the native predictive-back owner pushes the pages. An unrecognized link
/// is a quiet miss.
/// </summary>
public static class DeepLinkNavigation
{
    public static void NavigateTo(
        Frame frame,
        DeepLink link,
        IReadOnlyDictionary<string, string> data)
    {
        // Unrecognized links return before the frame is touched.
        if (link.Kind == DeepLinkKind.NotRecognized)
        {
            return;
        }

        // This cast throws if the frame content is not the shell.
        var shell = (ShellPage)
            frame.Content;
        // The user can be deep in a reading screen when a push arrives:
        // every tap is its own Library DESTINATION (a fresh frame above it),
        // rebuilt from EntrySource so filter and narrow state never leak
        // between taps; fixed-layer paper frames and app settings do not
        // dismount.
        var (key, dictionary) = link.Kind switch
        {
            DeepLinkKind.Settings => ("navigateToApp", default(Dictionary<string, object>)),
            DeepLinkKind.Progress => ("navigateToProgress", default(Dictionary<string, object>)),
            DeepLinkKind.Stickers => ("navigateToStickers", default(Dictionary<string, object>)),
            DeepLinkKind.Book =>
                ("navigateToBook", new Dictionary<string, object> { ["bookId"] = link.Id }),
            _ => ("presentNextWaveHighBelowGraphiteWave", new Dictionary<string, object>
            {
                ["sessionId"] = link.Id,
            }),
        };
        // Any kind not listed above uses the last key, with the link id as sessionId. Settings,
        // Progress and Stickers pass a null dictionary.
        shell.ShellLayer.NavigateTo(key, dictionary);
    }
}
