/*
 * Maps one row of the families table, its id and name, for the Supabase Postgrest client; the
 * false PrimaryKey argument keeps id out of inserts.
 */
using System;
using System.Text.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Postgrest DTO for public.families.
    /// </summary>
    [Table("families")]
    internal class SupabaseFamilyRow : BaseModel
    {
        private Guid _id;
        private string _name = null!;

        [PrimaryKey("id", false)] public Guid Id { get => _id; set => _id = value; }
        [Column("name")] public string Name { get => _name; set => _name = value; }
    }
}
