/*
 * Keeps settings as one JSON object in memory, read from and written to ./PERedux/config.json
 * under the working directory. LoadConfig replaces the whole in-memory object, and
 * AddConfigVariable rewrites the whole file from it on each call. Call LoadConfig first, or keys
 * that are on disk but not in memory are lost at the next write.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModernReduxLauncher
{
    public static class ConfigManager
    {
        private const string ConfigPath = "./PERedux/config.json";
        private static JsonObject _config = new();

        public static bool LoadConfig()
        {
            // The config is reset first, so a missing or unparsable file leaves it empty rather
            // than stale.
            _config = new();
            if (!File.Exists(ConfigPath))
                return false;
            try
            {
                // A file that holds only JSON null also gives an empty object.
                _config = JsonNode.Parse(File.ReadAllText(ConfigPath))?.AsObject() ?? new();
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        public static T? GetConfigValue<T>(string key)
            => _config[key] is JsonNode value ? value.Deserialize<T>() : default;

        public static void AddConfigVariable<T>(string key, T value)
        {
            _config[key] = JsonSerializer.SerializeToNode(value);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, _config.ToJsonString());
        }
    }
}
