// Stand-in for BepInEx.Configuration: ConfigFile, a plugin's configuration (only passed around by the plugin).
namespace BepInEx.Configuration
{
    public class ConfigFile { }
}
