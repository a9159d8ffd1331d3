using BepInEx.Logging;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 2)]

namespace SaveAnywhere.Tests
{
    /// <summary>The plugin keeps its state in statics; rule tests that touch them run one at a time.</summary>
    [CollectionDefinition("statics", DisableParallelization = true)]
    public class StaticsCollection { }

    internal static class Statics
    {
        /// <summary>What Awake would have set up, for calling the plugin's internals directly.</summary>
        public static void Fresh()
        {
            if (Plugin.Log == null) Plugin.Log = new ManualLogSource("Save Anywhere");
        }

        /// <summary>A fresh data folder and config, with the game's assembly booted as the host does.</summary>
        public static string NewData(int slotCount = 5)
        {
            Fresh();
            string data = HostRun.NewData();
            UnityEngine.Engine.Boot(typeof(WorldGeneration).Assembly, data, "1.0.2");
            var cfg = new BepInEx.Configuration.ConfigFile(System.IO.Path.Combine(data, "test.cfg"));
            Plugin.SlotCount = cfg.Bind("Slots", "SlotCount", slotCount, "");
            Plugin.CloudEnabled = cfg.Bind("Cloud", "Enabled", false, "");
            return data;
        }
    }
}
