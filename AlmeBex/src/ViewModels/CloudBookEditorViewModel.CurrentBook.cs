/*
 * Tracks the editor's current book identifier as an observable, nullable Guid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;
using Windows.UI;
using AlmeBex.Services;

namespace AlmeBex.ViewModels;

public partial class CloudBookEditorViewModel : ObservableObject, IReadAloudTransport
{
    /// <summary>
    /// The toolkit generator writes the accessors, which raise change events only when the value
    /// differs.
    /// </summary>
    [ObservableProperty]
    public partial Guid? CurrentBookId { get; set; }
}
