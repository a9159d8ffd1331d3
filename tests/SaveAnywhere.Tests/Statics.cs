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
    }
}
