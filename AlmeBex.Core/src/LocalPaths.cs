using System;
using System.IO;

namespace AlmeBex.Core;

public static class LocalPaths
{
    public const string ProductName = "AlmeBex";
    private static readonly string s_defaultRoot;

    // Central Velbelor root convention: <LocalAppData>\Velbelor\<product>\.
    // New installs write inside this shared root so backups and manual
    // recovery have one place to point at. The older fixed
    // %LOCALAPPDATA%\AlmeBex root is auto-detected only when no
    // ZEN_DATA_ROOT override is set, so existing installs keep finding
    // their data.
    public const string VendorFolder = "Velbelor";

    // Android has no LOCALAPPDATA-equivalent a third party can reach, so its
    // per-product Velbelor root still lives under the app's own private storage:
    // FilesDir\.local\share\Velbelor\<product>\. Keep this next to
    // VendorFolder so both the MAUI hosts and the backup exclusions agree.
    public const string AndroidLocalAppDataRelativeToFilesDir = ".local/share";
    public const string AndroidBackupExcludePath = ".local/share/Velbelor";

    private static readonly string s_legacyRoot;

    public const string DataRootEnvironmentVariable = "ZEN_DATA_ROOT";
    private static readonly string s_root;

    /// <summary>
    /// Runs once per process, so the root is fixed at first use. Setting ZEN_DATA_ROOT or creating
    /// the legacy folder later has no effect until the next start.
    /// </summary>
    static LocalPaths()
    {
        s_defaultRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductName);
        // The legacy root is the same path as the default root, <LocalAppData>\AlmeBex.
        s_legacyRoot = s_defaultRoot;

        string? configuredRoot = Environment.GetEnvironmentVariable(DataRootEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            // The override wins even when the legacy folder exists. A relative value is resolved
            // against the current directory at the moment of first use.
            s_root = Path.GetFullPath(configuredRoot);
        }
        else if (!string.IsNullOrWhiteSpace(s_legacyRoot) && Directory.Exists(s_legacyRoot))
        {
            // Existing fixed-root installs keep their %LOCALAPPDATA%\AlmeBex
            // root; only greenfield installs (no legacy root on disk) move to
            // the Velbelor-shared root, never appearing half-migrated.
            s_root = s_legacyRoot;
        }
        else
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            s_root = Path.Combine(localAppData, VendorFolder, ProductName);
        }
    }

    public static string Root
    {
        // Root itself is never created here. It comes into being only through the subfolder
        // getters.
        get { return s_root; }
    }
    public static string AppDataBase
    {
        get { return Root; }
    }

    public static string MachineRoot
    {
        get
        {
            // Example: a root of <LocalAppData>\Velbelor\AlmeBex gives <LocalAppData>\Velbelor.
            // A legacy root gives <LocalAppData> itself. A root at the top of a drive has no
            // parent, so the drive root is used.
            string? parent = Path.GetDirectoryName(Root);
            return string.IsNullOrWhiteSpace(parent) ? Path.GetFullPath(Path.GetPathRoot(Root) ?? Root) : parent;
        }
    }

    public static string Logs
    {
        get
        {
            string path = Path.Combine(Root, "Logs");
            EnsureDirectory(path);
            return path;
        }
    }

    public static string Data
    {
        get
        {
            string path = Path.Combine(Root, "Data");
            EnsureDirectory(path);
            return path;
        }
    }

    public static string Cache
    {
        get
        {
            string path = Path.Combine(Root, "Cache");
            EnsureDirectory(path);
            return path;
        }
    }

    public static string Config
    {
        get
        {
            string path = Path.Combine(Root, "Config");
            EnsureDirectory(path);
            return path;
        }
    }

    public static string Secrets
    {
        get
        {
            string path = Path.Combine(Root, "Secrets");
            EnsureDirectory(path);
            return path;
        }
    }

    public static string Backups
    {
        get
        {
            string path = Path.Combine(Root, "Backups");
            EnsureDirectory(path);
            return path;
        }
    }

    public static string UnfinishedRecordings
    {
        get
        {
            string path = Path.Combine(Root, "UnfinishedRecordings");
            EnsureDirectory(path);
            return path;
        }
    }

    // Bundled neural voice models, shared machine-wide across all Velbelor
    // apps so they can reference the same bytes instead of each app
    // carrying its own copy.
    public static string Models
    {
        get
        {
            string path = Path.Combine(MachineRoot, "Models");
            EnsureDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Called on every property read, so callers can write at once. It does nothing for an existing
    /// folder and throws if the path cannot be created.
    /// </summary>
    private static void EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }
}
