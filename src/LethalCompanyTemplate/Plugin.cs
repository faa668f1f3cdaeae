/*
 * Boots the mod: binds four settings, loads an asset bundle, and turns its statue asset into a
 * prefab carrying LinkStatueAI, FallingObject and an AudioSource. Only after the bundle loads are
 * the Harmony patches applied and the assembly's netcode setup methods run, so a missing bundle
 * leaves the mod inert. The static fields are the shared state the other classes read: the loaded
 * bundle for audio clips, the settings and the logger.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using FallingStaticObject;
using LinkStatue;
using System.IO;
using System.Reflection;

namespace LethalCompanyTemplate
{
    [BepInPlugin("LinkStatue", "LinkStatue", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static GameObject LinkPrefab;
        public static string AppRoot = Path.Combine(Paths.PluginPath, "SyroLix-LinkStatue");
        public static AssetBundle appAssets = null;
        public static Plugin _instance;
        public static ConfigEntry<float> SpawnChances;
        public static ConfigEntry<bool> DebugMode;
        public static ConfigEntry<int> NumberOfTimesSeenToHaunt;
        public static ConfigEntry<float> RadiusOfCloseTeleport;

        Harmony harmony = new Harmony("LinkStatue");

        public static ManualLogSource TTLogger { get; set; }

        /// <summary>
        /// Debug logging stays silent until Awake has bound DebugMode, and after that logs only
        /// while it is true; the null check covers calls made before binding.
        /// </summary>
        public static void Dbg(string msg)
        {
            if (DebugMode != null && DebugMode.Value)
            {
                TTLogger.LogInfo("[debug] " + msg);
            }
        }

        public void Awake()
        {
            _instance = this;

            SpawnChances = Config.Bind<float>("Ganeral", "SpawnChanges", 0.5f, "The percentage chance of the statue spawning in a given round. 0.0 - 1.0");
            DebugMode = Config.Bind<bool>("General", "DebugMode", false, "Puts the mod into Debug mode. this mode helps find the statue and puts out more log info. Devs only foo.");
            RadiusOfCloseTeleport = Config.Bind<float>("General", "RadiusOfCloseTeleport", 20f, "Radius of how close the teleporting will be when following someone.");
            NumberOfTimesSeenToHaunt = Config.Bind<int>("General", "NumberOfTimesSeenToHaunt", 4, "The number of times the statue can be seen before He wants to haunt.");

            // The logger is created before LoadBundle because LoadBundle reports through it.
            TTLogger = BepInEx.Logging.Logger.CreateLogSource($"Link Statue Mod");

            LoadBundle();
            if (appAssets == null) { return; }
            TTLogger.LogInfo($"Plugin LinkStatue is loaded! " +
                $"SpawnChance=" + SpawnChances.Value +
                $" DebugMode={DebugMode.Value}" +
                $" SeenToHaunt={NumberOfTimesSeenToHaunt.Value}" +
                $" TeleportRadius={RadiusOfCloseTeleport.Value}");


            // Components are added at runtime, so the bundle asset does not need to carry them.
            // Scale 2 is the same size LinkStatueAI restores after hiding the statue with a zero
            // scale.
            LinkPrefab = appAssets.LoadAsset<GameObject>("LinkStatue");
            LinkPrefab.AddComponent<LinkStatueAI>();
            LinkPrefab.AddComponent<FallingObject>();
            LinkPrefab.AddComponent<AudioSource>();
            LinkPrefab.name = "LINK_THE_HERO";
            LinkPrefab.transform.localScale = new Vector3(2.0f, 2.0f, 2.0f);
            LinkPrefab.layer = LayerMask.NameToLayer("Enemies");

            // Patches are applied only after the prefab exists, because the shovel patch looks for
            // LinkStatueAI on the objects it hits.
            harmony.PatchAll(typeof(RoundManagerPatch));
            harmony.PatchAll(typeof(GameNetworkManagerPatch));
            harmony.PatchAll(typeof(ShovelPatch));

            // Invokes each non-public method of this assembly marked
            // RuntimeInitializeOnLoadMethod; the error message ties these to netcode setup. A null
            // target suits static methods, and a failure is logged without stopping the loop.
            foreach (System.Type type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
            {
                foreach (System.Reflection.MethodInfo method in type.GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance)) {
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                    {
                        try { method.Invoke(null, null); }
                        catch (System.Exception e) { TTLogger.LogError("Netcode init failed for " + type.Name + "." + method.Name + ": " + e); }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the bundle beside the plugin DLL first, then under AppRoot. If neither file
        /// exists or loading fails, appAssets stays null and Awake stops early.
        /// </summary>
        private void LoadBundle()
        {
            string dllFolderPath = Path.GetDirectoryName(Info.Location);
            string savePath = Path.Combine(dllFolderPath, "linkstatuemodbundle");


            if (!File.Exists(savePath) && File.Exists(Path.Combine(AppRoot, "linkstatuemodbundle")))
            {
                savePath = Path.Combine(AppRoot, "linkstatuemodbundle");
            }

            if (!File.Exists(savePath)) {                
                TTLogger.LogError("Could not find linkstatuemodbundle next to the DLL or in " + AppRoot);
                return;
            }

            AssetBundle bundle = AssetBundle.LoadFromMemory(File.ReadAllBytes(savePath));
            if (bundle != null)
            {
                TTLogger.LogInfo("YES THE BUNDLE WAS LOADED!");
                appAssets = bundle;
            }
            else
            {
                TTLogger.LogError("Failed to load the custom prefab.");
            }
        }
    }
}
