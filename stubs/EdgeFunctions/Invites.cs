// Local stand-in for the product's invite-dependant edge function: it stores the family_invites row in the local
// PostgreSQL as the caller (the bearer token's account, so row-level security applies) and "mails" an e-mail invite
// by writing it to <mail folder>/<email>.txt, as the sign-in stand-in does with its codes.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace EdgeFunctions;

public static class Invites
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // UserRole's members in their order: the app sends the role as its number.
    private static readonly string[] Roles = ["visitor", "member", "user", "admin", "manager", "parent", "teacher", "student", "adult", "editor"];

    /// <summary>Creates a pending invite into the caller's family; the answer carries the code the invitee enters.</summary>
    public static async Task<object> InviteAsync(string connectionString, string mailFolder, string bearer, int role, string? email)
    {
        if (email is not null && !MailAddress.TryCreate(email.Trim(), out _))
            return new { ok = false, message = $"\"{email}\" is not an e-mail address." };
        var code = new string(RandomNumberGenerator.GetItems<char>(CodeAlphabet, 8));
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        await using (var claims = new NpgsqlCommand("SELECT set_config('request.jwt.claims', $1, true)", conn))
        {
            claims.Parameters.Add(new() { Value = JsonSerializer.Serialize(new { sub = Subject(bearer), role = "authenticated" }) });
            await claims.ExecuteNonQueryAsync();
        }
        await using var insert = new NpgsqlCommand(
            """
            INSERT INTO family_invites (family_id, family_name, email, role, status, token)
            SELECT u.family_id, f.name, $1, $2, 'pending', $3 FROM current_profile() u JOIN families f ON f.id = u.family_id
            RETURNING family_name
            """, conn);
        insert.Parameters.Add(new() { Value = (object?)email?.Trim().ToLowerInvariant() ?? DBNull.Value });
        insert.Parameters.Add(new() { Value = Roles[role] });
        insert.Parameters.Add(new() { Value = code });
        if (await insert.ExecuteScalarAsync() is not string family)
            return new { ok = false, message = "The caller has no family to invite into." };
        await tx.CommitAsync();
        if (email is not null)
        {
            Directory.CreateDirectory(mailFolder);
            await File.WriteAllTextAsync(Path.Combine(mailFolder, email.Trim().ToLowerInvariant() + ".txt"),
                $"To: {email.Trim()}\nSubject: Join {family} on AlmeBex\nDate: {DateTimeOffset.UtcNow:O}\n\n" +
                $"You are invited to join {family}. Sign in to AlmeBex with this address and accept the invitation, or join with the code {code}.\n");
        }
        return new { ok = true, inviteCode = code };
    }

    /// <summary>The account id (sub) of the bearer token.</summary>
    internal static string Subject(string bearer)
    {
        var payload = bearer.Split('.')[1].Replace('-', '+').Replace('_', '/');
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
        return JsonDocument.Parse(json).RootElement.GetProperty("sub").GetString()!;
    }
}
