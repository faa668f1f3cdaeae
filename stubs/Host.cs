// Stand-in for the game with BepInEx inside it, as a console program: it loads the plug-in as BepInEx does,
// sets up a host game with two players and plays rounds, driven by commands read from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    static readonly Vector3 startRoom = new Vector3(300, 0, 0);
    static Shovel shovel;

    static PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;
    static Transform Statue => GameObject.Find("LINK_THE_HERO(Clone)")?.transform;

    public static void Main(string[] args)
    {
        LoadPlugin(AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(args[0])));
        StartGame();
        StartRound();
        for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";) { Run(line); }
    }

    // As BepInEx does: the BaseUnityPlugin marked [BepInPlugin] goes on a new GameObject, so that its Awake runs.
    public static void LoadPlugin(Assembly assembly)
    {
        // BepInEx's chainloader puts every plug-in on one shared manager GameObject and loads
        // every plug-in type it finds; this host takes only the first matching type and gives it
        // its own GameObject.
        Type plugin = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin)));
        new GameObject(plugin.Name).AddComponent(plugin);
    }

    // As the game does: a host, its GameNetworkManager starting on the first frame, two players in the start room.
    public static void StartGame()
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = new[] { NewPlayer(0), NewPlayer(1) };
        round.localPlayerController = round.allPlayerScripts[0];
        new GameObject("RoundManager").AddComponent<RoundManager>();
        shovel = new GameObject("Shovel").AddComponent<Shovel>();
        shovel.shovelAudio = shovel.gameObject.AddComponent<AudioSource>();
        shovel.hitSFX = new[] { new AudioClip { name = "ShovelHit", length = 0.5f } };
        Wait(0.1f);
    }

    static PlayerControllerB NewPlayer(int id)
    {
        var body = new GameObject("Player" + id);
        body.transform.position = startRoom + new Vector3(0, 0, 2 * id);
        body.AddComponent<NetworkObject>();
        var player = body.AddComponent<PlayerControllerB>();
        player.playerUsername = body.name;
        player.playerClientId = (ulong)id;
        player.thisPlayerBody = body.transform;
        player.statusEffectAudio = body.AddComponent<AudioSource>();
        var eyes = new GameObject("Camera");
        eyes.transform.parent = body.transform;
        eyes.transform.localPosition = new Vector3(0, 1.6f, 0);
        player.gameplayCamera = eyes.AddComponent<Camera>();
        return player;
    }

    // The level, its start room far from its root; then the RoundManager says it is generated.
    public static void StartRound()
    {
        new GameObject("LevelGenerationRoot");
        new GameObject("StartRoom(Clone)").transform.position = startRoom;
        RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
    }

    // The level goes, and with it what was spawned on the network during the round.
    static void EndRound()
    {
        Object.Destroy(GameObject.Find("LevelGenerationRoot"));
        Object.Destroy(GameObject.Find("StartRoom(Clone)"));
        foreach (NetworkObject spawned in Object.FindObjectsOfType<NetworkObject>().Where(n => n.IsSpawned)) { Object.Destroy(spawned.gameObject); }
    }

    public static void Wait(float seconds)
    {
        for (; seconds > 1e-4f; seconds -= 0.1f) { Engine.Step(Math.Min(seconds, 0.1f)); }
    }

    public static void Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (a[0])
            {
                case "wait": Wait(Number(a[1])); return;
                case "goto": Players[int.Parse(a[1])].transform.position = new Vector3(Number(a[2]), 0, Number(a[3])); return;
                case "look": Turn(Players[int.Parse(a[1])], true); return;
                case "away": Turn(Players[int.Parse(a[1])], false); return;
                case "hit": shovel.previousPlayerHeldBy = Players[int.Parse(a[1])]; shovel.HitShovel(); return;
                case "status": Status(); return;
                case "round": EndRound(); StartRound(); return;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is NullReferenceException) { }
        Console.WriteLine("usage: wait S | goto P X Z | look P | away P | hit P | status | round | quit");
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static void Turn(PlayerControllerB player, bool toward)
    {
        Transform eyes = player.gameplayCamera.transform;
        Vector3 d = Statue.Find("HeadPos").position - eyes.position;
        float yaw = MathF.Atan2(d.x, d.z) * 180 / MathF.PI, pitch = -MathF.Asin(d.y / d.magnitude) * 180 / MathF.PI;
        eyes.rotation = Quaternion.Euler(toward ? new Vector3(pitch, yaw, 0) : new Vector3(0, yaw + 180, 0));
    }

    static void Status()
    {
        Transform statue = Statue;
        Console.WriteLine(statue == null ? "no statue this round" :
            $"statue at {statue.position}, {(statue.localScale.x > 0 ? "shown" : "hidden")} (scale {statue.localScale.x}), " +
            $"haunting {Traverse.Create(statue.GetComponent<NetworkBehaviour>()).Field("haunting").GetValue()}");
        foreach (PlayerControllerB player in Players)
        {
            Console.WriteLine($"{player.playerUsername} at {player.transform.position}, {(player.isPlayerDead ? "dead" : "alive")}");
        }
    }
}
