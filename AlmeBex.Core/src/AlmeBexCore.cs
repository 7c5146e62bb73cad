using System.Reflection;

namespace AlmeBex.Core;

/// <summary>This assembly's own data files.</summary>
public static class AlmeBexCore
{
    public static class Resources
    {
        /// <summary>Opens the embedded resource whose name ends with <paramref name="name"/>.</summary>
        public static Stream OpenBinary(string name)
        {
            var assembly = typeof(AlmeBexCore).Assembly;
            var full = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
            return (full is null ? null : assembly.GetManifestResourceStream(full))
                ?? throw new FileNotFoundException($"Resource '{name}' is not in {assembly.GetName().Name}.");
        }
    }
}
