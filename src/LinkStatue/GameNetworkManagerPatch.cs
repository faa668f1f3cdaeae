/*
 * Registers the statue prefab with Netcode's NetworkManager right after GameNetworkManager.Start
 * runs, so clones of it can later be spawned on the network.
 */
using HarmonyLib;
using Unity.Netcode;
using LethalCompanyTemplate;

namespace LinkStatue
{
    [HarmonyPatch(typeof(GameNetworkManager))]
    internal class GameNetworkManagerPatch
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void AddStatuePrefabPatch()
        {
            NetworkManager.Singleton.AddNetworkPrefab(Plugin.LinkPrefab);
            Plugin.Dbg("Statue prefab registered with the network manager");
        }
    }
}
