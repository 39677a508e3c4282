namespace MiteTec.Agent.Core;

/// Every path the agent cares about, resolved once from the location of the binary
public sealed class AgentPaths {
    /// Folder containing MiteTec.Agent.exe (and license.json, config.json, wwwroot/)
    public required string Root { get; init; }
    public string LicenseFile => Path.Combine(Root, "license.json");
    /// <summary>
    /// A config.json beside the binary wins. Otherwise the path in the user folder is returned,
    /// whether or not that file exists.
    /// </summary>
    public string ConfigFile => File.Exists(Path.Combine(Root, "config.json"))
        ? Path.Combine(Root, "config.json")
        : Path.Combine(UserFolder, "config.json");
    public string WebRoot => WebRootOverride ?? Path.Combine(Root, "wwwroot");
    /// Overrides the folder the UI is read from
    public string? WebRootOverride { get; init; }
    /// Obtained token
    public string TokenFile => Path.Combine(DataFolder, "token.bin");
    /// Report kept until delivered
    public string QueueFile => Path.Combine(DataFolder, "queue.jsonl");
    /// Bundled WebView2 Fixed Version Runtime folder, if present
    public string FixedWebViewFolder => Path.Combine(Root, "webview2");
    /// Data folder (writable). Where the binary's folder is not writable,
    /// a folder on this machine is used instead
    public string DataFolder { get; private set; } = "";
    /// WebView2 user data folder, on local TEMP (rewritable)
    public string WebViewUserData { get; } = Path.Combine(Path.GetTempPath(), "MiteTec_" + Guid.NewGuid().ToString("N"));

    /// Paths with the UI read from the given folder
    public static AgentPaths Create(string root, string webRoot)
        => new() { Root = root, WebRootOverride = webRoot, DataFolder = WritableDataFolder(root) };

    // ---- Fixed resolution of license/token path from the executable ----

    /// Path resolution for the application: root is folder containing
    /// MiteTec.Agent.exe.
    public static AgentPaths FromExecutable()
        => new() { Root = AppContext.BaseDirectory, DataFolder = WritableDataFolder(AppContext.BaseDirectory) };

    static string WritableDataFolder(string root) {
        // The preferred data folder sits under the root, e.g. C:\MiteTec\data.
        string folder = Path.Combine(root, "data");
        try {
            Directory.CreateDirectory(folder);
            // Writability test: the folder may exist yet not be writable
            string probe = Path.Combine(folder, ".write_test");
            File.WriteAllText(probe, "ok");
            // The probe is removed so that a successful check leaves nothing behind.
            File.Delete(probe);
            return folder;
        } catch (Exception) {
            // not writable: fall back to a folder on this machine
            string fallback = Path.Combine(UserFolder, "data");
            // Only macOS keeps the user-folder fallback. Elsewhere the data goes to
            // TEMP\MiteTec_data.
            if (!OperatingSystem.IsMacOS())
                fallback = Path.Combine(Path.GetTempPath(), "MiteTec_data");
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    // ---- Fixed paths in user profile ----

    /// User folder: %LOCALAPPDATA%\MiteTec on Windows, under ~/Library/Application Support
    /// on macOS.
    public static string UserFolder {
        // This is recomputed on every access, not cached.
        get {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (OperatingSystem.IsMacOS())
                return Path.Combine(home, "Library", "Application Support", "MiteTec");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiteTec");
        }
    }

    /// <summary>
    /// This is the root's drive without the trailing backslash, e.g. a root of C:\Tools\ gives
    /// "C:".
    /// </summary>
    public string DriveLetter => Path.GetPathRoot(Root)!.TrimEnd('\\');
}
