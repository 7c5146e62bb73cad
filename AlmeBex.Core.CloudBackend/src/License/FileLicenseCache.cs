using System.Text.Json;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.Core.CloudBackend.License;

/// <summary>
/// One JSON file per family in a folder. An entry is fresh for <see cref="MaxAge"/> after it was
/// saved; after that only <see cref="LoadEvenIfExpired"/> returns it. Whether the licence itself is
/// valid is still decided by <see cref="LicenseInfo.IsValid"/>.
/// </summary>
public sealed class FileLicenseCache(string folder, TimeProvider? time = null) : ILicenseCache
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public LicenseInfo? TryLoad(Guid? familyId) =>
        Read(familyId) is { } entry && _time.GetUtcNow() - entry.SavedAt < MaxAge ? entry.License : null;

    public LicenseInfo? LoadEvenIfExpired(Guid? familyId) => Read(familyId)?.License;

    public void Save(Guid? familyId, LicenseInfo license)
    {
        Directory.CreateDirectory(folder);
        var path = PathFor(familyId);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new Entry(license, _time.GetUtcNow())));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private Entry? Read(Guid? familyId)
    {
        try
        {
            var path = PathFor(familyId);
            return File.Exists(path) ? JsonSerializer.Deserialize<Entry>(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    private string PathFor(Guid? familyId) => Path.Combine(folder, $"license-{familyId?.ToString() ?? "none"}.json");

    private sealed record Entry(LicenseInfo License, DateTimeOffset SavedAt);
}
