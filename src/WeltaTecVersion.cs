/*
 * Resolves the version string once, preferring a trimmed version.txt beside the executable, then
 * the assembly's informational version, else "unknown".
 */
using System.Reflection;

namespace PacketConsolePro;

internal static class WeltaTecVersion
{
    /// <summary>
    /// Lazy defers the file read and fallback until Number or Display is first read, and runs them
    /// only once.
    /// </summary>
    private static readonly Lazy<string> CachedVersion = new(LoadVersion);

    internal static string Number => CachedVersion.Value;

    internal static string Display => $"v{Number} experimental beta";

    private static string LoadVersion()
    {
        try
        {
            string filePath = Path.Combine(AppContext.BaseDirectory, "version.txt");
            // A missing or unreadable file throws an exception that is swallowed, so the assembly
            // version is tried next.
            string fileVersion = File.ReadAllText(filePath).Trim();
            if (IsValidVersion(fileVersion))
            {
                return fileVersion;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        var informationalVersion = typeof(WeltaTecVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // For example, "1.4.2+abc123" becomes "1.4.2"; with no attribute, the empty string fails
        // validation.
        string assemblyVersion = (informationalVersion ?? string.Empty).Split('+')[0].Trim();
        return IsValidVersion(assemblyVersion) ? assemblyVersion : "unknown";
    }

    private static bool IsValidVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string[] parts = value.Split('.');
        // This needs two to four parts, each a ushort, so "1.2" passes but "1" fails.
        if (parts.Length is < 2 or > 4)
        {
            return false;
        }

        foreach (string part in parts)
        {
            if (part.Length == 0 || !ushort.TryParse(part, out _))
            {
                return false;
            }
        }

        return true;
    }
}
