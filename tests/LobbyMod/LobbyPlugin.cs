// Test data: another mod, a multiplayer one that its user has switched off with its own flag.
using BepInEx;

namespace LobbyMod
{
    [BepInPlugin("test.lobby.mod", "Lobby Mod", "1.0.0")]
    public class LobbyPlugin : BaseUnityPlugin
    {
        public static bool FORCE_DISABLE_MP_MOD = true;
    }
}
