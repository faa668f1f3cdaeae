/*
 * Lets a shovel hit on the statue start its haunt on whoever swung the shovel. After
 * Shovel.HitShovel runs, the postfix uses Traverse to read the shovel's private list of hit
 * objects and its private previous holder.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using LethalCompanyTemplate;
using BepInEx.Logging;

namespace LinkStatue
{
    [HarmonyPatch(typeof(Shovel))]
    internal class ShovelPatch
    {
        [HarmonyPatch("HitShovel")]
        [HarmonyPostfix]
        public static void HitShovelPatch(Shovel __instance)
        {
            List<RaycastHit> hits = Traverse.Create(__instance).Field("objectsHitByShovelList").GetValue() as List<RaycastHit>;
            if (hits == null) { return; }

            for (int i = 0; i < hits.Count; i++)
            {
                RaycastHit raycastHit = hits[i];
                // Every object the shovel hit is logged by name, statue or not.
                Plugin.TTLogger.LogMessage(raycastHit.transform.name);

                // For a statue hit, the holder goes to StartKillingPlayer, which logs and stops if
                // it is null. Then the hit sound plays and HitShovelServerRpc is sent with -1.
                LinkStatueAI link = raycastHit.transform.GetComponent<LinkStatueAI>();
                if (link != null)
                {
                    PlayerControllerB whoSmackedYou = Traverse.Create(__instance).Field("previousPlayerHeldBy").GetValue() as PlayerControllerB;
                    link.StartKillingPlayer(whoSmackedYou);

                    RoundManager.PlayRandomClip(__instance.shovelAudio, __instance.hitSFX, true);
                    __instance.HitShovelServerRpc(-1);
                }
            }
        }
    }
}
