using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiteTec.Agent.Core;

/// <summary>
/// How the program is built — not what a licence decides, but what the program itself is.
///
/// A copy without a licence still needs to know where its server is. The address is read
/// from a file next to the executable, so it can be pointed elsewhere without rebuilding the
/// program. Absent or unreadable, the program uses <see cref="DefaultApiUrl"/>.
/// </summary>
public sealed class ProgramConfig
{
    public const string DefaultApiUrl = "https://mitetec.example/api/v1";

    [JsonPropertyName("api_url")]
    public string ApiUrl { get; set; } = DefaultApiUrl;

    /// <summary>
    /// Reads the file on every call. Nothing is cached.
    /// </summary>
    public static ProgramConfig Read(AgentPaths paths)
    {
        var config = new ProgramConfig();
        if (File.Exists(paths.ConfigFile))
        {
            try
            {
                // A file holding JSON null keeps the defaults, and a file without api_url keeps
                // DefaultApiUrl. Only bad JSON is caught; a read error still throws.
                config = JsonSerializer.Deserialize<ProgramConfig>(File.ReadAllText(paths.ConfigFile)) ?? config;
            }
            catch (JsonException)
            {
                // ignored : une ligne sans intérêt mal écrite ne doit pas empêcher de lancer
            }
        }
        // An api_url set to empty or blank also falls back.
        if (string.IsNullOrWhiteSpace(config.ApiUrl)) config.ApiUrl = DefaultApiUrl;
        config.ApiUrl = config.ApiUrl.TrimEnd('/');   // le transformer l'ajoute toujours, et « a/ » + « /agent » fait « a//agent »
        return config;
    }
}
