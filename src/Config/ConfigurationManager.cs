using Vintagestory.API.Common;

namespace PelagusWinds.Config;

public class ConfigurationManager<T>(ICoreAPI api, string filename) where T : class, new()
{
    /// <summary>Reads the config from the game's mod config folder, writing the defaults there first when there is none.</summary>
    public T LoadConfiguration()
    {
        var config = api.LoadModConfig<T>(filename);
        if (config is { })
            return config;

        config = new T();
        api.StoreModConfig(config, filename);
        return config;
    }
}
