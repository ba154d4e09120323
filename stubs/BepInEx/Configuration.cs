// Stand-in for BepInEx.Configuration: ConfigFile, a plugin's configuration (only passed around by the plugin).
namespace BepInEx.Configuration
{
    /// <summary>A plugin's configuration file; the plugin only passes it along, so it holds just its path.</summary>
    public class ConfigFile
    {
        public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; }
        public string ConfigFilePath { get; }
    }
}
