/*
 * Wraps one skip proposal as a bindable row whose approve and reject commands call owner-supplied
 * callbacks, passing the row itself so the owner knows which proposal to act on.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AlmeBex.ViewModels;

public sealed partial class SkipProposalItem : ObservableObject
{
    private readonly string _readerName;
    private readonly string _wordText;
    private readonly Func<SkipProposalItem, Task> _approve;
    private readonly Func<SkipProposalItem, Task> _reject;

    public SkipProposalItem(Guid readerId, string readerName, string wordText, Func<SkipProposalItem, Task> approve, Func<SkipProposalItem, Task> reject)
    {
        _readerName = readerName;
        _wordText = wordText;
        _approve = approve;
        _reject = reject;
        // Built once here; the name and word fields are readonly, so this text cannot go stale.
        Display = $"{readerName} - {wordText}";
    }

    public string ReaderName => _readerName;
    public string WordText => _wordText;
    public string Display { get; }

    /// <summary>
    /// The toolkit generates an async ApproveCommand from this method, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task ApproveAsync() => await _approve(this);

    [RelayCommand]
    private async Task RejectAsync() => await _reject(this);
}
