using System.IO;
using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Telemetry;

/// <summary>
/// Persistence for the install identity telemetry scopes its rows to.
///
/// <para>A record that simply isn't there is the same thing in every reader: a failed write
/// leaves the caller's mint in memory, and the next launch's read picks the file back up.</para>
/// </summary>
public static class InstallIdStore
{
    /// <summary>The file name, stripped of its <c>.txt</c> extension.</summary>
    public const string FileName = "install-id";

    private const string LinkedValue = "linked";
    private const string UnlinkedValue = "unlinked";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Save(string configDir, Guid id, bool linked)
    {
        // A failure in any step below is logged and swallowed, and the caller keeps its in-memory
        // id.
        try
        {
            // A no-op when the directory already exists. On a first launch it may not exist yet.
            Directory.CreateDirectory(configDir);
            var fullPath = Path.Join(configDir, FileName + AppPaths.TextExtension);
            File.WriteAllText(fullPath, id.ToString("D"));
            File.SetLastWriteTimeUtc(fullPath, DateTime.UtcNow);
            var linksPath = Path.Join(configDir, FileName + ".links.jsonl");
            // Nested so that a failure in the links log neither undoes the id write nor skips the
            // saved log line.
            try
            {
                var linksFullPath = Path.GetFullPath(linksPath);
                var existing = File.Exists(linksFullPath) ? File.ReadAllText(linksFullPath) : string.Empty;
                // A case-insensitive search over the whole file, so an id already listed is not
                // appended twice and the file grows only for a new id.
                if (!existing.TrimEnd().Contains(id.ToString("D"), StringComparison.OrdinalIgnoreCase))
                {
                    var line = $"{{\"id\":\"{id:D}\",\"linked_at\":\"{DateTimeOffset.UtcNow:O}\"}}\n";
                    // The whole content is written to a temporary file and moved over the old one,
                    // so a reader never sees a half-appended line.
                    var tempPath = linksFullPath + ".tmp";
                    File.WriteAllText(tempPath, existing + line);
                    File.Move(tempPath, linksFullPath, overwrite: true);
                }
            }
            catch
            {
                // Unlike the .txt write above, this rewrite-and-swap needs a second file name,
                // which another process may hold. The id itself has already landed.
                AppLog.Warning(Log.Lifecycle, "install-id: set not recorded", new
                {
                    id = id.ToString("D")
                });
            }
            AppLog.Info(Log.Lifecycle, "install-id: saved", new
            {
                id = id.ToString("D"),
                linked
            });
        }
        catch
        {
            // Unpinnable identity is degradation, not failure: the caller already holds a
            // working mint in memory.
            AppLog.Warning(Log.Lifecycle, "install-id: save failed", new
            {
                id = id.ToString("D")
            });
        }
    }

    /// <summary>
    /// What the file tells the reader: an identity, and whether it was linked when saved.
    /// A record that names no link reads as unlinked — the conservative answer.
    /// </summary>
    public readonly record struct StoredInstallId(Guid Id, bool Linked);
}
