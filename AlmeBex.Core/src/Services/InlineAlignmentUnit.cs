/*
 * Pairs a character alignment and index with reference and spoken display strings and presence
 * flags.
 */
using System;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

public sealed record InlineAlignmentUnit(
    CharAlignment Unit,
    int Index,
    string ReferenceDisplay,
    string SaidDisplay,
    bool HasReference,
    bool HasSaid);
