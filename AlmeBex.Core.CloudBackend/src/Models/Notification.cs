/*
 * Maps one row of the notifications table: a recipient, a type string and a JSON payload, plus
 * timestamps for creation, reading and push delivery. NotificationDigest reads Type, CreatedAt and
 * ReadAt from these rows to fold repeated daily nudges.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using NotMapped = System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute;

namespace AlmeBex.Core.CloudBackend.Models
{
    /// <summary>
    /// One durable notification for a family member. The client localizes
    /// from [Type] + [PayloadJson] at render time.
    /// </summary>
    [Table("notifications")]
    public class Notification
    {
        [PrimaryKey("id", false)]
        public Guid Id { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [Column("user_id")]
        public Guid UserId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// Type defaults to an empty string and PayloadJson to an empty JSON object, so a new
        /// instance starts with neither one null.
        /// </summary>
        [Column("type")]
        public string Type { get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = "";

        [Column("payload_json")]
        public string PayloadJson { get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = "{}";

        [ServerOnlyProperty]
        [NotMapped]
        public DateTimeOffset CreatedAt { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// NotificationDigest treats a null ReadAt as unread, and only unread daily nudges are
        /// folded down to the newest one.
        /// </summary>
        [ServerOnlyProperty]
        [NotMapped]
        public DateTimeOffset? ReadAt { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>When the device banner fired.</summary>
        [ServerOnlyProperty]
        [NotMapped]
        public DateTimeOffset? DeliveredPushAt { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}
