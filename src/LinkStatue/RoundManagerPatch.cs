/*
 * Once a new level has finished generating, only the server rolls the spawn chance and, on
 * success, clones the statue prefab and spawns the clone on the network.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using LethalCompanyTemplate;

namespace LinkStatue
{
    [HarmonyPatch(typeof(RoundManager))]
    internal class RoundManagerPatch
    {
        [HarmonyPatch("FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void SpawnStatuePatch(RoundManager __instance)
        {
            if (!__instance.IsServer) { return; }
            // The roll fails when it is not below the chance, so a chance of 0 never spawns.
            if (Random.Range(0f, 1f) >= Plugin.SpawnChances.Value)
            {
                Plugin.Dbg("No statue this round");
                return;
            }

            GameObject link = Object.Instantiate(Plugin.LinkPrefab);
            link.GetComponent<NetworkObject>().Spawn();
            Plugin.Dbg("Statue spawned");
        }
    }
}
