// Stand-in for the game's own classes, which are not rebuilt here: only the members the plug-in and its
// patches call, doing their work in the stand-in world. Methods that Harmony patches are never inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Suffocation }

public class GameNetworkManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public AnimationCurve objectFallToGroundCurve = new AnimationCurve();
    public AnimationCurve objectFallToGroundCurveNoBounce = new AnimationCurve();
    public int collidersAndRoomMaskAndDefault;  // the stand-in's floor stops every ray, whatever the mask

    void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc() { }

    // The whole floor is navigable: a random spot on it within the radius.
    public Vector3 GetRandomNavMeshPositionInRadiusSpherical(Vector3 pos, float radius)
    {
        float angle = Random.Range(0f, 360f), distance = Random.Range(0f, radius);
        return new Vector3(pos.x, 0, pos.z) + Quaternion.Euler(new Vector3(0, angle, 0)) * new Vector3(0, 0, distance);
    }

    // There are no walls here: the view that ends farthest is the one turned away from the nearest player.
    public float YRotationThatFacesTheFarthestFromPosition(Vector3 pos)
    {
        Vector3 away = pos - StartOfRound.Instance.allPlayerScripts.Select(p => p.transform.position).MinBy(p => Vector3.Distance(p, pos));
        return System.MathF.Atan2(away.x, away.z) * 180 / System.MathF.PI;
    }

    public static void PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true) =>
        audioSource.PlayOneShot(clipsArray[randomize ? Random.Range(0, clipsArray.Length) : 0]);
}

public class Shovel : NetworkBehaviour
{
    public AudioSource shovelAudio;
    public AudioClip[] hitSFX;
    public PlayerControllerB previousPlayerHeldBy;
    private List<RaycastHit> objectsHitByShovelList;

    // A swing reaches 3 ahead of its holder; it hits what the network knows of there: players, enemies, items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel()
    {
        Transform holder = previousPlayerHeldBy.transform;
        objectsHitByShovelList = Object.FindObjectsOfType<NetworkObject>().Select(n => n.transform)
            .Where(t => t != holder && Vector3.Distance(t.position, holder.position) <= 3f
                && Vector3.Angle(previousPlayerHeldBy.gameplayCamera.transform.forward, t.position - holder.position) < 90f)
            .Select(t => new RaycastHit { transform = t, point = t.position }).ToList();
    }

    // Has the other clients play the hit: there are none here.
    public void HitShovelServerRpc(int hitSurfaceID) { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public ulong playerClientId;
        public Transform thisPlayerBody;
        public Camera gameplayCamera;
        public bool isPlayerDead;
        public AudioSource statusEffectAudio;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath)
        {
            isPlayerDead = true;
            System.Console.WriteLine($"{playerUsername} died of {causeOfDeath}");
        }
    }
}
