using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiteTec.Agent.Core;

/// <summary>
/// A new version of the program, offered by the server.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public string Url { get; init; } = "";
}

/// <summary>
/// Updating the program without an installer.
///
/// The server names the newest version, where to download it and its SHA-256.
///
/// A check cannot stop the inspection. Every failure — no connection, a reply that is not
/// the one expected, a download that does not match, a folder that cannot be written — ends
/// with the program carrying on exactly as it would have done before the check existed.
/// </summary>
public static class Updater
{
    // The copy being replaced cannot be deleted while it is running, but Windows lets it be
    // renamed. The new file takes its place and the old one is removed on the next start.
    private const string OldExeName = "MiteTec.old.exe";

    /// <summary>
    /// Where the agent API lives: the licence's address, or the program's own file when
    /// there is no licence.
    /// </summary>
    public static string AgentApiUrl(AgentPaths paths)
    {
        var license = LicenseFile.Read(paths);
        // A licence address already ending in "/agent" is used as it is. The config address has
        // its trailing slash removed by ProgramConfig.Read.
        return license is null
            ? ProgramConfig.Read(paths).ApiUrl + "/agent"
            : license.ApiUrl.EndsWith("/agent") ? license.ApiUrl : license.ApiUrl + "/agent";
    }

    /// <summary>
    /// The version the server is holding, or null when there is nothing newer — or when
    /// the check cannot be made at all.
    /// </summary>
    public static async Task<(UpdateInfo? Update, bool Reached)> Check(AgentPaths paths)
    {
        try
        {
            // An unreachable server is reported as not reached after six seconds at most.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            http.DefaultRequestHeaders.Add("Accept", "application/json");
            http.DefaultRequestHeaders.Add("X-Agent-Version", ApiClient.Version);
            http.DefaultRequestHeaders.Add("X-Agent-Platform", ApiClient.Platform);
            var response = await http.GetStringAsync(AgentApiUrl(paths) + "/update");

            // The reply states whether an update exists. Every field that says so is read,
            // and a reply without one of them is no reply at all — nothing is assumed.
            var data = JsonNode.Parse(response)?["data"];
            // A field that is not a string throws here and is reported as not reached.
            var version = data?["version"]?.GetValue<string>();
            var sha256 = data?["sha256"]?.GetValue<string>();
            var url = data?["url"]?.GetValue<string>();
            // Reached but nothing offered means nothing newer, or a reply missing a field.
            // Versions compare as System.Version, so "1.10.0" is newer than "1.9.0" and "2.0-beta"
            // is never newer.
            if (version is null || sha256 is null || url is null || !IsNewer(version, ApiClient.Version))
                return (null, true);
            // Lower-cased to match the hex computed in Apply.
            return (new UpdateInfo { Version = version, Sha256 = sha256.ToLowerInvariant(), Url = url }, true);
        }
        catch (Exception)
        {
            // The server could not be reached, or its reply could not be read.
            return (null, false);
        }
    }

    /// <summary>
    /// The file itself. Raises <paramref name="progress"/> with a percentage from 0 to 90.
    /// </summary>
    public static async Task<byte[]> Download(string url, Action<int>? progress)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Without a length, progress is never raised while downloading.
        var total = response.Content.Headers.ContentLength ?? 0;
        using var source = await response.Content.ReadAsStreamAsync();
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        long received = 0;
        int lastPercent = -1;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            memory.Write(buffer, 0, read);
            received += read;
            if (total <= 0 || progress is null) continue;
            // Multiplied in long before dividing: 45 MB of 100 MB gives 40.
            var percent = (int)(received * 90 / total);     // 90..100 has its own step
            if (percent != lastPercent)
            {
                lastPercent = percent;
                progress(percent);
            }
        }
        // Held whole in memory so the hash covers every byte before anything is written.
        return memory.ToArray();
    }

    /// <summary>
    /// Downloads, checks and puts the program on disk — but does not start the new one: the
    /// old copy is still running, and the new one is started by hand, on its own, later.
    ///
    /// Returns true once the files are in place. Until then the program is exactly as it
    /// was, and the caller says so and carries on.
    /// </summary>
    public static async Task<bool> Apply(AgentPaths paths, UpdateInfo update, Action<int>? progress = null)
    {
        // A fresh folder per attempt, so leftovers from an earlier attempt never mix in.
        var work = Path.Combine(Path.GetTempPath(), "MiteTec_update_" + Guid.NewGuid().ToString("N"));
        var zip = work + ".zip";
        var exe = Environment.ProcessPath!;
        var oldExe = Path.Combine(paths.Root, OldExeName);
        var web = paths.WebRoot;
        var oldWeb = web + ".old";
        // Set once this attempt has moved the front-end aside. Before that, a .old folder is one an
        // earlier update left, and putting it back would replace the current front-end.
        var movedAside = false;

        try
        {
            var download = await Download(update.Url, progress);       // 0..90
            progress?.Invoke(92);

            // A download that is not the file the server said it is is thrown away without
            // being unpacked.
            var hash = Convert.ToHexString(SHA256.HashData(download)).ToLowerInvariant();
            // Nothing on disk has changed yet. The finally block still runs.
            if (hash != update.Sha256) return false;

            await File.WriteAllBytesAsync(zip, download);
            ZipFile.ExtractToDirectory(zip, work);
            progress?.Invoke(96);

            var newExe = Path.Combine(work, "MiteTec.exe");
            var newWeb = Path.Combine(work, "wwwroot");
            // Both files are checked before the installed copy is touched.
            if (!File.Exists(newExe) || !File.Exists(Path.Combine(newWeb, "index.html"))) return false;

            // A previous attempt left its files behind; this one starts clean.
            CleanUp(paths);

            // The new front-end is copied next to the old one first, so the swap itself is
            // two quick moves.
            var newCopy = web + ".new";
            // A leftover .new folder is removed first. CopyFolder only adds and overwrites, so
            // stale extra files would stay.
            if (Directory.Exists(newCopy)) Directory.Delete(newCopy, true);
            CopyFolder(newWeb, newCopy);
            // The old folder is moved aside before the new one takes its name. If the second move
            // fails, RollBack moves the old one back.
            Directory.Move(web, oldWeb);
            movedAside = true;
            Directory.Move(newCopy, web);

            // Windows lets the running file be renamed but not deleted. The new file is copied
            // rather than moved, so the work folder can still be deleted.
            File.Move(exe, oldExe);
            File.Copy(newExe, exe);

            return true;
        }
        catch (Exception)
        {
            if (movedAside) RollBack(exe, oldExe, web, oldWeb);
            return false;
        }
        finally
        {
            // Runs after success too. Deleting a zip that was never written raises nothing.
            try { File.Delete(zip); } catch { }
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// Removes what a previous update left behind. A copy still held open cannot be removed:
    /// it is removed on the next start instead, once the program that had it open has closed.
    /// </summary>
    public static void CleanUp(AgentPaths paths)
    {
        try
        {
            var oldExe = Path.Combine(paths.Root, OldExeName);
            if (File.Exists(oldExe)) File.Delete(oldExe);

            var oldWeb = paths.WebRoot + ".old";
            if (Directory.Exists(oldWeb)) Directory.Delete(oldWeb, true);
        }
        catch (Exception)
        {
            // ignored : reessayé au prochain démarrage
        }
    }

    public static bool IsNewer(string candidate, string current)
    {
        // If either string does not parse, nothing counts as newer.
        return Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && a > b;
    }

    /// <summary>
    /// Puts back what the moves had already changed: the old executable if the new one is
    /// missing, and the old front-end folder if it had been moved aside.
    /// </summary>
    private static void RollBack(string exe, string oldExe, string web, string oldWeb)
    {
        try
        {
            if (!File.Exists(exe) && File.Exists(oldExe)) File.Move(oldExe, exe);
            if (Directory.Exists(oldWeb))
            {
                // A half-placed new front-end is removed so the old folder can take its name back.
                if (Directory.Exists(web)) Directory.Delete(web, true);
                Directory.Move(oldWeb, web);
            }
        }
        catch (Exception)
        {
            // ignored : l'ancienne version reste ce qui sera utilisee au prochain demarrage
        }
    }

    private static void CopyFolder(string from, string to)
    {
        // Recursive. Files already in the target are overwritten.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (var folder in Directory.GetDirectories(from))
            CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
    }
}
