// Stand-in for the BepInEx loader: BepInEx.Logging.Logger, which makes log sources.
namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
