/*
 * Fetches a JSON update manifest over HTTP, compares its versions with the running assembly's
 * version, and reports whether the app is current, can update or must update. CheckAsync catches
 * every exception and reports Failed, so callers only branch on the returned status.
 */
using System;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace pc2.Services;

/// <summary>
/// Deserialized with web defaults, so JSON names like latestVersion match these properties
/// regardless of case.
/// </summary>
public class UpdateInfo
{
    public string? Product { get; set; }
    public string? Software { get; set; }
    public string? Channel { get; set; }
    public string? LatestVersion { get; set; }
    public string? ReleaseDate { get; set; }
    public string? Platform { get; set; }
    public string? MinSupportedVersion { get; set; }
    public bool Mandatory { get; set; }
    public string? DownloadUrl { get; set; }
    public string[]? Notes { get; set; }
}

/// <summary>
/// Failed carries no Info; the other statuses carry the parsed manifest.
/// </summary>
public enum UpdateCheckStatus { Failed, UpToDate, Available, Required }

public class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }
    public UpdateInfo? Info { get; init; }
}

public static class UpdateService
{
    const string UpdateJsonUrl = "https://updates.example/update.json";

    /// <summary>
    /// Environment variable that, when set, replaces UpdateJsonUrl; read at each check.
    /// </summary>
    const string UpdateUrlVariable = "PC2_UPDATE_URL";

    /// <summary>
    /// One shared client; a request taking longer than 10 seconds throws and ends as Failed.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    static UpdateService()
    {
        try
        {
            // If the header value cannot be parsed, the exception is swallowed and requests go out
            // without it.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"N-Dashboard/{AppVersion()}");
        }
        catch
        {
        }
    }

    public static async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(Environment.GetEnvironmentVariable(UpdateUrlVariable) ?? UpdateJsonUrl);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOpts);
            // An empty deserialization result or an unparsable LatestVersion counts as Failed.
            if (info == null || !Version.TryParse(info.LatestVersion, out var remote))
                return new UpdateCheckResult { Status = UpdateCheckStatus.Failed };
            var current = AppVersion();
            if (info.MinSupportedVersion != null && Version.TryParse(info.MinSupportedVersion, out var min) && current < min)
                return new UpdateCheckResult { Status = UpdateCheckStatus.Required, Info = info };
            if (remote > current)
                return new UpdateCheckResult { Status = info.Mandatory ? UpdateCheckStatus.Required : UpdateCheckStatus.Available, Info = info };
            return new UpdateCheckResult { Status = UpdateCheckStatus.UpToDate, Info = info };
        }
        catch (Exception)
        {
            return new UpdateCheckResult { Status = UpdateCheckStatus.Failed };
        }
    }

    /// <summary>
    /// Falls back to 1.0.0 when the assembly has no version.
    /// </summary>
    public static Version AppVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
}
