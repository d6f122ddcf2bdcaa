/*
 * Identifies the Linux distribution from the key=value lines of /etc/os-release. A known ID gives
 * a direct match. Otherwise the first known entry in the space-separated ID_LIKE gives a family
 * match, and anything else is Unknown. The display name prefers PRETTY_NAME, then ID, then
 * "unknown".
 */
using Agent.Common.Models;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;

namespace Agent.Common.Services;

public interface IOsDetectionService
{
    OsInfo GetOsInfo();
}

public class OsDetectionService : IOsDetectionService
{
    /// <summary>
    /// Keys use the dictionary's default ordinal comparer, so an ID of "Ubuntu" would not match
    /// "ubuntu".
    /// </summary>
    private static readonly Dictionary<string, OsType> KnownIds = new()
    {
        ["ubuntu"] = OsType.Ubuntu,
        ["debian"] = OsType.Debian,
        ["rhel"] = OsType.Rhel,
        ["centos"] = OsType.CentOs,
        ["fedora"] = OsType.Fedora,
    };

    public OsInfo GetOsInfo()
    {
        var release = new Dictionary<string, string>();
        // Splitting at the first '=' only keeps values that contain '=' whole. Lines with no '=',
        // such as blank ones, are dropped, and File.ReadLines throws if the file does not exist.
        foreach (var pair in File.ReadLines("/etc/os-release").Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2))
        {
            // A key seen twice keeps its later value, and surrounding quotes are removed, so
            // PRETTY_NAME="Debian 12" is stored as Debian 12.
            release[pair[0].Trim()] = pair[1].Trim().Trim('"', '\'');
        }

        var name = release.GetValueOrDefault("PRETTY_NAME") ?? release.GetValueOrDefault("ID") ?? "unknown";
        if (KnownIds.TryGetValue(release.GetValueOrDefault("ID", string.Empty), out var type))
        {
            return new OsInfo(type, false, name);
        }

        // With ID=foo and ID_LIKE="bar ubuntu debian", "bar" is skipped and "ubuntu" is found
        // first, giving Ubuntu as a family match.
        var family = release.GetValueOrDefault("ID_LIKE", string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(KnownIds.ContainsKey);
        return family == null ? new OsInfo(OsType.Unknown, false, name) : new OsInfo(KnownIds[family], true, name);
    }
}
