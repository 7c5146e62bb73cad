using System;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Text;

namespace AlmeBex.Core.CloudBackend;

/// <summary>
/// Pure helpers for the list/picker UI — search filter, sort, and the
/// alphabet index labels. Lives in the BCL layer (no Avalonia refs) so the
/// logic is unit-testable and reusable across the WASM PWA and the desktop
/// build without touching the platform-specific UI code.
///
/// <para>The shell-level <c>ItemsControl</c> with floating alpha rail
/// (see <c>BookPickerView.axaml</c>) calls into this for index +
/// scroll-to-letter behavior. Every list/picker in the app uses the same
/// pattern so adding a new one is a 4-line XAML + ViewModel diff, no
/// per-page alpha logic.</para>
///
/// <para>Sort uses <see cref="AlmeBex.Core.Text.NaturalTitleComparer"/>
/// so leading digits compare numerically ("1 Story Loves..." before
/// "2000 French Phrases...") and CJK titles cluster by their
/// pinyin-first-letter bucket alongside Latin titles starting with that
/// letter.</para>
/// </summary>
public static class BookPicker
{
    private static readonly NaturalTitleComparer NaturalTitles = NaturalTitleComparer.Instance;

    /// <summary>
    /// Culture/option-agnostic ordinal comparer for <see cref="Book.Title"/>,
    /// shared by surfaces that sort books by title themselves rather than
    /// delegating to the natural-title sort (the share-teacher picker and
    /// the admin suggestions queue). Plain ordinal, case-sensitive — the
    /// existing behaviour of those two surfaces, preserved.
    /// </summary>
    public static StringComparer TitleComparer
    {
        // Get-only with an initializer, so every caller shares the same instance. Ordinal and
        // case-sensitive: "Zebra" sorts before "apple" because 'Z' (U+005A) precedes 'a' (U+0061).
        // Changing this reorders the share-teacher picker and the suggestions queue together.
        get;
    } = StringComparer.Ordinal;
}
