using System;
using System.Runtime.CompilerServices;
using AlmeBex.Core.Services;

namespace AlmeBex.ViewModels;

/// <summary>
/// Properties are init-only, so each entry is fixed once created.
/// </summary>
public sealed class BookEditRequestItem
{
    private readonly string approvalState;
    private readonly string rejectionState;

    public Guid Id { get; init; }

    public string FieldsSummary { get; init; }

    public string Reason { get; init; }
}
