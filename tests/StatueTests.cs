/*
 * Drives the statue plug-in end to end through the host and engine stubs: the static constructor
 * captures console output, writes a config file and loads the plug-in once. Each test then clears
 * the scene, starts a fresh game and round, moves players with host commands, advances frames with
 * Host.Wait and checks the captured log, positions and statue fields. Because the scene, the clock
 * and Console.Out are static and shared, parallel test runs are disabled.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using HarmonyLib;
using LethalCompanyTemplate;
using LinkStatue;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in is loaded once, as the host loads it; each test then plays a new game through the host.
public class StatueTests
{
    /// <summary>
    /// Installed as Console.Out before anything loads, so every log source, sound and host line
    /// lands here; ClearScene empties it.
    /// </summary>
    static readonly StringWriter Output = new StringWriter();
    static readonly string LoadLog;

    static StatueTests()
    {
        Console.SetOut(Output);
        Directory.CreateDirectory("BepInEx/config");
        // Written first because BaseUnityPlugin's constructor reads this file when the plug-in is
        // added; section and key names stay exactly as spelled, and later tests count against its
        // 2 sightings and radius 15.
        File.WriteAllText("BepInEx/config/LinkStatue.cfg",
            "[Ganeral]\nSpawnChanges = 1\n[General]\nNumberOfTimesSeenToHaunt = 2\nRadiusOfCloseTeleport = 15\n");
        Host.LoadPlugin(typeof(Plugin).Assembly);
        // Kept apart because later tests clear Output, while the load test still needs the lines
        // printed during loading.
        LoadLog = Output.ToString();
    }

    static string Log => Output.ToString();

    static void ClearScene()
    {
        // Every GameObject holds a Transform, so this reaches them all; a child already removed
        // with its parent makes Destroy return at once. The prefab sits outside the scene and
        // survives.
        foreach (Transform t in Object.FindObjectsOfType<Transform>()) { Object.Destroy(t.gameObject); }
        Output.GetStringBuilder().Clear();
    }

    // A new game and round; "[debug]" lines are on once the statue has been placed.
    static Transform NewRound(bool debugSpawn = false, float chance = 1)
    {
        ClearScene();
        Plugin.DebugMode.Value = debugSpawn;
        // With the stub's Random.Range staying below 1, a chance of 1 always spawns and 0 never
        // does.
        Plugin.SpawnChances.Value = chance;
        Host.StartGame();
        Host.StartRound();
        Host.Wait(0.1f);
        Plugin.DebugMode.Value = true;
        return GameObject.Find("LINK_THE_HERO(Clone)")?.transform;
    }

    static GameNetcodeStuff.PlayerControllerB Player(int i) => StartOfRound.Instance.allPlayerScripts[i];

    /// <summary>
    /// Puts the player on the statue's line along +x, distance units away, at floor height 0.
    /// </summary>
    static void GoBeside(int player, Transform statue, float distance) =>
        Host.Run($"goto {player} {statue.position.x + distance} {statue.position.z}");

    // Watched by player 0, who then looks at the floor and so sees none of the statue's next spots.
    static Transform SeenOnce(float watching = 2.1f)
    {
        Transform statue = NewRound();
        GoBeside(0, statue, 5);
        Host.Run("look 0");
        Host.Wait(watching);
        // Pitch 90 turns forward (0,0,1) into (0,-1,0) in the stub's Quaternion, so the camera
        // points straight at the floor.
        Player(0).gameplayCamera.transform.rotation = Quaternion.Euler(new Vector3(90, 0, 0));
        return statue;
    }

    static float FromLevel(Transform statue, string level) => Vector3.Distance(statue.position, GameObject.Find(level).transform.position);

    [Fact]
    public void LoadReadsConfigPreparesPrefabAndAppliesPatches()
    {
        Assert.Contains("Plugin LinkStatue is loaded! SpawnChance=1 DebugMode=False SeenToHaunt=2 TeleportRadius=15", LoadLog);
        GameObject prefab = Plugin.LinkPrefab;
        Assert.Equal("LINK_THE_HERO", prefab.name);
        Assert.True(prefab.GetComponent<FallingStaticObject.FallingObject>() != null && prefab.GetComponent<LinkStatueAI>() != null
            && prefab.GetComponent<AudioSource>() != null);
        // Enemies is index 6 in the stub's layer list, so a layer left at 0 fails both checks.
        Assert.True(prefab.transform.localScale.x == 2 && prefab.layer > 0 && prefab.layer == LayerMask.NameToLayer("Enemies"));
        foreach (var (type, method) in new[] { (typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"),
                     (typeof(GameNetworkManager), "Start"), (typeof(Shovel), "HitShovel") })
        {
            // Single also shows each patch went in once, even though the bundle-less test below
            // loads a second copy of the plug-in.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(type, method)).Postfixes, p => p.owner == "LinkStatue");
        }
    }

    [Fact]
    public void MissingBundleLogsAnErrorAndPatchesNothing()
    {
        // A copy of the plug-in dll alone in a new temp folder, so nothing else sits beside it.
        string dll = Path.Combine(Directory.CreateTempSubdirectory().FullName, "LinkStatue.dll");
        File.Copy(typeof(Plugin).Assembly.Location, dll);
        var hitShovel = AccessTools.Method(typeof(Shovel), "HitShovel");
        int patches = Harmony.GetPatchInfo(hitShovel)?.Postfixes.Count ?? 0;
        Output.GetStringBuilder().Clear();
        // A separate load context gives the copy its own Plugin type and statics, apart from the
        // plug-in already loaded.
        Host.LoadPlugin(new AssemblyLoadContext("no bundle").LoadFromAssemblyPath(dll));
        Assert.Contains("[Error  :Link Statue Mod] Could not find linkstatuemodbundle", Log);
        Assert.DoesNotContain("is loaded!", Log);
        Assert.Equal(patches, Harmony.GetPatchInfo(hitShovel)?.Postfixes.Count ?? 0);
    }

    [Fact]
    public void PrefabIsRegisteredWhenTheNetworkManagerStarts()
    {
        ClearScene();
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        GameObject early = Object.Instantiate(Plugin.LinkPrefab);
        // Before GameNetworkManager.Start has run, the prefab is not registered and Spawn is
        // refused.
        Assert.Throws<InvalidOperationException>(() => early.GetComponent<NetworkObject>().Spawn());
        Object.Destroy(early);

        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Host.Wait(0.1f);
        NetworkObject late = Object.Instantiate(Plugin.LinkPrefab).GetComponent<NetworkObject>();
        late.Spawn();
        Assert.True(late.IsSpawned);
        Object.Destroy(late.gameObject);
    }

    [Fact]
    public void RoundSpawnsOneStatueOnTheFloorNearTheLevelOrInDebugTheStartRoom()
    {
        Transform statue = NewRound();
        Host.Wait(1);
        Assert.True(Assert.Single(Object.FindObjectsOfType<LinkStatueAI>()).IsSpawned);
        // The root sits at the origin and the start room 300 units away, so being within 100 of
        // the root rules out the start room.
        Assert.True(statue.position.y == 0 && FromLevel(statue, "LevelGenerationRoot") <= 100);

        statue = NewRound(debugSpawn: true);
        Host.Wait(1);
        Assert.True(FromLevel(statue, "StartRoom(Clone)") <= 10);

        Assert.Null(NewRound(chance: 0));
        Assert.Empty(Object.FindObjectsOfType<LinkStatueAI>());

        Transform shelf = new GameObject("Shelf").transform, box = new GameObject("Box").transform;
        (shelf.position, box.parent, box.position) = (new Vector3(0, 10, 0), shelf, new Vector3(0, 20, 0));
        box.gameObject.AddComponent<FallingStaticObject.FallingObject>();
        Host.Wait(0.1f);
        Assert.Equal(20f, box.position.y);
    }

    [Fact]
    public void OnlyALivingPlayerCloseByAndFacingItSeesTheStatue()
    {
        Transform statue = NewRound();
        GoBeside(0, statue, 5);
        // Three misses, 2.1 s each: facing away at 5 units, facing it from 40 units, then facing
        // it from 5 units while dead.
        Host.Run("away 0");
        Host.Wait(2.1f);
        GoBeside(0, statue, 40);
        Host.Run("look 0");
        Host.Wait(2.1f);
        GoBeside(0, statue, 5);
        Host.Run("look 0");
        Player(0).isPlayerDead = true;
        Host.Wait(2.1f);
        Assert.DoesNotContain("Statue seen", Log);

        Player(0).isPlayerDead = false;
        Host.Wait(2.1f);
        Assert.Contains("Statue seen by Player0: sighting 1/2", Log);
    }

    [Fact]
    public void UnwatchedStatueReappearsNearItsWatcherFacingAway()
    {
        Transform statue = SeenOnce(42);
        Vector3 seenAt = statue.position;
        Assert.DoesNotContain("Teleporting", Log);

        Host.Wait(35);
        Assert.Contains("[sound] LINK_THE_HERO(Clone) plays Zelda-Laugh", Log);
        Assert.True(!seenAt.Equals(statue.position) && statue.localScale.x == 2);
        Vector3 watcher = Player(0).transform.position;
        // The config's RadiusOfCloseTeleport of 15 bounds the new spot's distance from the
        // watcher.
        Assert.True(Vector3.Distance(statue.position, watcher) <= 15);
        // An angle over 90 between its forward and the line to the watcher means the statue faces
        // away.
        Assert.True(Vector3.Angle(statue.forward, watcher - statue.position) > 90);
    }

    [Fact]
    public void LonelyStatueForgetsItsWatcherAndMovesNearTheLevelAfter180Seconds()
    {
        Transform statue = SeenOnce();
        Host.Wait(35);
        Host.Run("goto 0 1000 1000");
        Plugin.DebugMode.Value = false;
        Vector3 start = statue.position;
        // Counted from the start of SeenOnce, no move by 177.1 s (2.1 + 35 + 140), but one by
        // 222.1 s after the next 45.
        Host.Wait(140);
        Assert.Equal(start, statue.position);
        Host.Wait(45);
        Assert.NotEqual(start, statue.position);
        Assert.True(FromLevel(statue, "LevelGenerationRoot") <= 100);
    }

    [Fact]
    public void SightingsBySamePlayerHauntAndKillButAlternatingPlayersDoNot()
    {
        Transform statue = SeenOnce();
        Host.Wait(35);
        Host.Run("look 0");
        Host.Wait(2.1f);
        // The same player's second sighting reaches 2 of 2, starts the haunt and hides the statue
        // at scale 0.
        Assert.True(statue.GetComponent<LinkStatueAI>().haunting);
        Assert.Equal(0f, statue.localScale.x);
        Host.Wait(50);
        Assert.False(Player(0).isPlayerDead);
        // No death 50 s after the haunt began, but one within 56 s.
        Host.Wait(6);
        Assert.Contains("Player0 died of Suffocation", Log);
        Assert.Contains("plays SkullKid-Scream", Log);
        Assert.True(Vector3.Distance(statue.position, Player(0).transform.position) <= 3);
        Assert.Equal(2f, statue.localScale.x);

        statue = SeenOnce();
        Host.Wait(35);
        GoBeside(1, statue, 5);
        Host.Run("look 1");
        Host.Wait(2.1f);
        // A sighting by another player counts as 1/2 again, so no haunt starts.
        Assert.Contains("Statue seen by Player1: sighting 1/2", Log);
        Assert.False(statue.GetComponent<LinkStatueAI>().haunting);
    }

    [Fact]
    public void ShovelHitHauntsTheHitterAndAMissDoesNot()
    {
        Transform statue = NewRound();
        // Player 1 still stands at its start spot, neither near nor facing the statue, so this hit
        // starts no haunt.
        Host.Run("hit 1");
        Assert.False(statue.GetComponent<LinkStatueAI>().haunting);

        GoBeside(0, statue, 2);
        Host.Run("look 0");
        Host.Run("hit 0");
        Assert.Contains("[Message:Link Statue Mod] LINK_THE_HERO(Clone)", Log);
        Assert.Contains("[sound] Shovel plays ShovelHit", Log);
        Assert.Contains("Haunt started on Player0", Log);
    }

    [Fact]
    public void HauntWithoutAValidPlayerIsRefused()
    {
        LinkStatueAI statue = NewRound().GetComponent<LinkStatueAI>();
        // Null, index 2 (only 0 and 1 exist) and -1 are each refused with a log line, leaving the
        // statue shown and unhaunted.
        statue.StartKillingPlayer(null);
        statue.StartKillingPlayerServerRpc(2);
        statue.StartKillingPlayerClientRpc(-1);
        Assert.Contains("StartKillingPlayer called with no player", Log);
        Assert.Contains("StartKillingPlayerServerRpc got invalid player index 2", Log);
        Assert.Contains("StartKillingPlayerClientRpc got invalid player index -1", Log);
        Assert.False(statue.haunting);
        Assert.Equal(2f, statue.transform.localScale.x);
    }
}
