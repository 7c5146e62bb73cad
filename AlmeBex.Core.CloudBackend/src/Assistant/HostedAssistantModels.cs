/*
 * Immutable records that carry the hosted assistant's attachment metadata, upload results,
 * downloaded attachment bytes and conversation turns between the service and its callers.
 */
using System;
using System.Collections.Generic;

namespace AlmeBex.Core.CloudBackend.Assistant;

public sealed record HostedAttachment(
    string Id,
    string Name,
    long Size,
    string Kind,
    string? Mime = null,
    bool Readable = true)
{
    /// <summary>
    /// True when Kind is exactly "image" (case-sensitive) or Mime starts with "image/" in any case;
    /// a null Mime counts as false.
    /// </summary>
    public bool IsImage => Kind == "image" || (Mime?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false);
}

public sealed record HostedUploadResult(
    string ConversationId,
    IReadOnlyList<HostedAttachment> Attachments);

public sealed record HostedAttachmentContent(
    byte[] Bytes,
    string FileName,
    string Mime);

public sealed record HostedConversationTurn(
    string Role,
    string Text,
    IReadOnlyList<HostedAttachment> Attachments)
{
    public HostedConversationTurn(string role, string text)
        : this(role, text, [])
    {
    }
}
