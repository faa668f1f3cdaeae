/*
 * A statue that the host moves around the level whenever no one is watching it. Only the server
 * decides: CheckSitesSlow (every 2 s) records when a living player looks at it, and Update
 * teleports it once it has been seen and then left unwatched for a random delay, or left alone too
 * long. Repeated sightings by the same player start a haunt that kills that player. Each decision
 * goes out through a ServerRpc that relays a ClientRpc, so every client runs the same coroutine.
 * The prefab needs a HeadPos child and an AudioSource, and Plugin.appAssets must be loaded.
 */
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using LethalCompanyTemplate;

namespace LinkStatue
{
    
    internal class LinkStatueAI : NetworkBehaviour
    {
        /// <summary>
        /// Set when a sighting is recorded and cleared after each teleport or haunt; while it is
        /// set, CheckSitesSlow records no new sightings.
        /// </summary>
        private bool _hasBeenSeen;
        private PlayerControllerB _lastPersonSeen;
        /// <summary>
        /// Counts consecutive sightings by _lastPersonSeen; a different viewer resets it to 1.
        /// </summary>
        private int _counterOfTimesSeen;
        private int _numOfEyesOnMe;


        private float _timeSeen;
        /// <summary>
        /// Seconds after _timeSeen before Update tries to teleport. It is drawn for each sighting
        /// from teleportDelay ± teleportDelayRange, which gives 10 to 30 s by default.
        /// </summary>
        private float _teleTrueTime;
        public float teleportDelay = 20.0f;
        public float teleportDelayRange = 10.0f;
        private float _tooLonelyTime;
        public float tooLonelyTimeDelay = 180.0f; // time from not being followed before link teleports regardless
        /// <summary>
        /// Radius of random placement around the level root. Start lowers it to 10 in debug mode,
        /// and MoveStatueSpot uses the lowered value too.
        /// </summary>
        private int _defaultSpawnDistance = 100;

        public bool haunting;

        private AudioSource LinkVoice;
        private AudioClip LaughSmall;
        private AudioClip LaughLong;
        private AudioClip KillingLaugh;
        private AudioClip KillingSound;
        private AudioClip KillingMusic;

        public void Start()
        {
            LethalCompanyTemplate.Plugin.TTLogger.LogInfo($"Statue Start: IsServer={IsServer} IsSpawned={IsSpawned} pos={transform.position}");
            _tooLonelyTime = Time.time + tooLonelyTimeDelay;
            InvokeRepeating("CheckSitesSlow", 0f, 2f);

            LinkVoice = GetComponent<AudioSource>();
            LaughSmall = LethalCompanyTemplate.Plugin.appAssets.LoadAsset<AudioClip>("Zelda-Laugh-Short");
            LaughLong = LethalCompanyTemplate.Plugin.appAssets.LoadAsset<AudioClip>("Zelda-Laugh-Long");
            KillingLaugh = LethalCompanyTemplate.Plugin.appAssets.LoadAsset<AudioClip>("Happy-Mask-Laugh");
            KillingSound = LethalCompanyTemplate.Plugin.appAssets.LoadAsset<AudioClip>("SkullKid-Scream");
            KillingMusic = LethalCompanyTemplate.Plugin.appAssets.LoadAsset<AudioClip>("SongOfHealing");

            // Only the server picks the spawn point: a random NavMesh point within 100 units of
            // the level root, or within 10 units of the start room in debug mode. The point is
            // sent to every client so all of them place the statue identically.
            Vector3 spawnPos = GameObject.Find("LevelGenerationRoot").transform.position;

            if (LethalCompanyTemplate.Plugin.DebugMode.Value)
            {
                _defaultSpawnDistance = 10;
                spawnPos = GameObject.Find("StartRoom(Clone)").transform.position;
            }
            if (IsServer)
            {
                transform.position = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(spawnPos, _defaultSpawnDistance);
                SetSpawnSpotClientRpc(transform.position);
            }

            // 3D sound at full volume within 10 units, fading linearly to silence at 30.
            LinkVoice.minDistance = 10.0f;
            LinkVoice.maxDistance = 30.0f;
            LinkVoice.spatialBlend = 1.0f;
            LinkVoice.rolloffMode = AudioRolloffMode.Linear;
        }


        public void CheckSitesSlow()
        {
            //this method should be called once every X seconds, to not spam the LoS checks and to only check for things that should happen on that time gap
            if (!IsServer || _hasBeenSeen) { return; }

            // Uses a 45° half-angle and a 30-unit range. The result follows the order of
            // allPlayerScripts, so playersWhoSeeMe[0] is the viewer with the lowest index.
            var playersWhoSeeMe = GetLineOfSightOfAny(45, 30);
            _numOfEyesOnMe = playersWhoSeeMe.Length;

            if ((_numOfEyesOnMe > 0) && !_hasBeenSeen)
            {
                _hasBeenSeen = true;
                _timeSeen = Time.time;
                _teleTrueTime = Random.Range(teleportDelay - teleportDelayRange, teleportDelay + teleportDelayRange);

                // Example: viewers A, A, B, B, B, B give counts 1, 2, 1, 2, 3, 4, so with the
                // default threshold of 4, B is haunted on the sixth sighting.
                if (_lastPersonSeen == playersWhoSeeMe[0])
                {
                    _counterOfTimesSeen++;
                }
                else
                {
                    _lastPersonSeen = playersWhoSeeMe[0];
                    _counterOfTimesSeen = 1;
                }

                LethalCompanyTemplate.Plugin.Dbg($"Statue seen by {playersWhoSeeMe[0].playerUsername}" +
                    $": sighting {_counterOfTimesSeen}/{LethalCompanyTemplate.Plugin.NumberOfTimesSeenToHaunt.Value}, teleport in {_teleTrueTime}s");

                if (_counterOfTimesSeen >= LethalCompanyTemplate.Plugin.NumberOfTimesSeenToHaunt.Value)
                {
                    LethalCompanyTemplate.Plugin.Dbg($"Haunt threshold reached, haunting {_lastPersonSeen.playerUsername}");
                    StartKillingPlayer(_lastPersonSeen);
                }

            }

        }

        public void Update()
        {
            if (!IsServer || haunting) { return; }

            // Once the delay runs out, the statue moves only if nobody is watching. If someone
            // still is, _timeSeen restarts with the same _teleTrueTime.
            if (_hasBeenSeen && Time.time > _timeSeen + _teleTrueTime)
            {
                _numOfEyesOnMe = GetLineOfSightOfAny(45, 30).Length;
                if (_numOfEyesOnMe > 0)
                {
                    _timeSeen = Time.time;
                }
                else
                {
                    // The lonely deadline is pushed out first so the branch below cannot fire in
                    // the same frame. _lastPersonSeen is kept, so the statue lands near that
                    // player.
                    _tooLonelyTime = Time.time + tooLonelyTimeDelay;
                    _hasBeenSeen = false;
                    MoveStatueSpot();
                }
            }

            // If someone is looking when the deadline passes, the deadline is not reset, so this
            // check repeats every frame until nobody looks. Clearing _lastPersonSeen sends the
            // statue back around the level root and makes the next sighting count from 1.
            if (Time.time > _tooLonelyTime)
            {
                _numOfEyesOnMe = GetLineOfSightOfAny(45, 30).Length;
                if (_numOfEyesOnMe == 0)
                {
                    _tooLonelyTime = Time.time + tooLonelyTimeDelay;
                    _hasBeenSeen = false;
                    _lastPersonSeen = null;
                    MoveStatueSpot();
                }
            }
        }

        public override void OnDestroy()
        {
            // Stops the repeating CheckSitesSlow call started in Start.
            CancelInvoke();
            base.OnDestroy();
        }

        public void MoveStatueSpot()
        {
            Vector3 electionPoint = GameObject.Find("LevelGenerationRoot").transform.position;
            float radius = _defaultSpawnDistance;
            if (LethalCompanyTemplate.Plugin.DebugMode.Value)
            {
                electionPoint = GameObject.Find("StartRoom(Clone)").transform.position;
            }

            // Following a known viewer narrows the search to RadiusOfCloseTeleport around their
            // body, which is 20 units by default.
            if (_lastPersonSeen != null) {
                electionPoint = _lastPersonSeen.thisPlayerBody.position;
                radius = LethalCompanyTemplate.Plugin.RadiusOfCloseTeleport.Value;
            }

            Vector3 newSpot = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(electionPoint, radius);
            LethalCompanyTemplate.Plugin.Dbg("Teleporting statue to " + newSpot + " (radius " + radius + ", following "
                + (_lastPersonSeen != null ? _lastPersonSeen.playerUsername : "nobody") + ")");
            MoveStatueSpotServerRpc(newSpot);
        }


        [ServerRpc(RequireOwnership = false)]
        public void MoveStatueSpotServerRpc(Vector3 newSpot)
        {
            LethalCompanyTemplate.Plugin.Dbg($"MoveStatueSpotServerRpc received (IsServer={IsServer})");
            if (IsServer)
                MoveStatueSpotClientRpc(newSpot);
        }


        [ClientRpc]
        public void MoveStatueSpotClientRpc(Vector3 newSpot)
        {
            LethalCompanyTemplate.Plugin.Dbg("MoveStatueSpotClientRpc received, starting teleport");
            StartCoroutine(MoveStatueSpotCoroutine(newSpot));
            
        }

        [ClientRpc]
        public void SetSpawnSpotClientRpc(Vector3 spot)
        {
            transform.position = spot;
            // Restarting FallingObject from the new spot drops the statue onto the floor below it
            // on every client.
            GetComponent<FallingStaticObject.FallingObject>().Start();
        }

        [ServerRpc(RequireOwnership = false)]
        public void StartKillingPlayerServerRpc(int thePlayer)
        {
            // The index arrives from a client and is checked before it is relayed;
            // StartKillingPlayer sends -1 when no player matched.
            if (!IsValidPlayerIndex(thePlayer))
            {
                LethalCompanyTemplate.Plugin.TTLogger.LogError("StartKillingPlayerServerRpc got invalid player index " + thePlayer);
                return;
            }
            StartKillingPlayerClientRpc(thePlayer);
        }

        private static bool IsValidPlayerIndex(int index)
        {
            var players = StartOfRound.Instance.allPlayerScripts;
            return players != null && index >= 0 && index < players.Length && players[index] != null;
        }

        [ClientRpc]
        public void StartKillingPlayerClientRpc(int thePlayer)
        {
            LethalCompanyTemplate.Plugin.Dbg("Haunt RPC received for player index " + thePlayer);
            if (!IsValidPlayerIndex(thePlayer))
            {
                LethalCompanyTemplate.Plugin.TTLogger.LogError("StartKillingPlayerClientRpc got invalid player index " + thePlayer);
                return;
            }
            // Hides the statue for the whole haunt; the coroutine restores the scale at the end.
            transform.localScale = Vector3.zero;
            StartCoroutine(StartKillingPlayerCoroutine(thePlayer));
        }

        public IEnumerator MoveStatueSpotCoroutine(Vector3 newSpot)
        {
            // The statue is hidden at its old spot while a laugh plays there. Once the voice
            // stops, it is moved, turned and shown again at scale 2.
            transform.localScale = Vector3.zero;
            float distToPlayer = Vector3.Distance(transform.position, StartOfRound.Instance.localPlayerController.transform.position);
            LethalCompanyTemplate.Plugin.Dbg($"Teleport laugh at {transform.position}, player distance {distToPlayer}");

            // The int overload of Range excludes its upper bound, so this picks 0 or 1: the short
            // or the long laugh, never the scream.
            PlaySound(Random.Range(0, 2));

            yield return new WaitUntil(() => LinkVoice.isPlaying == false);
            
            transform.position = newSpot;
            transform.rotation = Quaternion.Euler(new Vector3(transform.eulerAngles.x,
                                            RoundManager.Instance.YRotationThatFacesTheFarthestFromPosition(newSpot),
                                            transform.eulerAngles.z));

            transform.localScale = new Vector3(2.0f, 2.0f, 2.0f);
        }

        public void InstantMoveStatue(Vector3 newPos)
        {
            transform.localScale = Vector3.zero;
            transform.position = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(newPos, 3);
            transform.localScale = new Vector3(2.0f, 2.0f, 2.0f);
        }

        public void StartKillingPlayer(PlayerControllerB thePlayer)
        {
            if (thePlayer == null)
            {
                LethalCompanyTemplate.Plugin.TTLogger.LogError("StartKillingPlayer called with no player");
                return;
            }
            LethalCompanyTemplate.Plugin.Dbg("StartKillingPlayer for " + thePlayer.playerUsername);
            // Players are matched by client id; FindIndex returns -1 when none matches, and the
            // RPCs reject that index.
            int playerIndex = System.Array.FindIndex(StartOfRound.Instance.allPlayerScripts,
                player => player.playerClientId == thePlayer.playerClientId);
            StartKillingPlayerServerRpc(playerIndex);
        }

        public IEnumerator StartKillingPlayerCoroutine(int thePlayerIndex)
        {
            PlayerControllerB thePlayer = StartOfRound.Instance.allPlayerScripts[thePlayerIndex];

            haunting = true;
            LethalCompanyTemplate.Plugin.Dbg("Haunt started on " + thePlayer.playerUsername + ", killing in about 55s");
            PlaySound(Random.Range(0, 2));

            // Timeline: wait 20 s, then five laughs for the victim spaced 6, 5.5, 5, 4.5 and 4 s
            // apart (25 s), then music and five more laughs 2 s apart (10 s). That adds up to
            // about 55 s before KillPlayer.
            yield return new WaitForSeconds(20);
            float t = 6f;
            for (int i = 0; i < 5; i++)
            {
                // Only the client that controls the victim plays the laugh, so other players do
                // not hear it.
                if (StartOfRound.Instance.localPlayerController == thePlayer)
                {
                    thePlayer.statusEffectAudio.PlayOneShot(KillingLaugh);
                }
                yield return new WaitForSeconds(t);
                t -= 0.5f;
            }
            
            // Unlike the laughs, the music plays on every client, from the victim's status audio.
            thePlayer.statusEffectAudio.PlayOneShot(KillingMusic);
            for (int i = 0; i < 5; i++)
            {
                if (StartOfRound.Instance.localPlayerController == thePlayer)
                {
                    thePlayer.statusEffectAudio.PlayOneShot(KillingLaugh);
                }
                yield return new WaitForSeconds(2);
            }
            LethalCompanyTemplate.Plugin.Dbg("Haunt finished, killing " + thePlayer.playerUsername);
            // An exception from KillPlayer is logged, so the statue still reappears and the state
            // below is still reset.
            try
            {
                thePlayer.KillPlayer(Vector3.zero, true, CauseOfDeath.Suffocation);
            }
            catch (System.Exception e)
            {
                LethalCompanyTemplate.Plugin.TTLogger.LogError("KillPlayer failed: " + e);
            }
            // The statue reappears within 3 units of where the victim stood and plays the scream.
            // Clearing the flags and pushing out the lonely deadline puts the server back into its
            // watching cycle.
            InstantMoveStatue(thePlayer.transform.position);
            transform.localScale = new Vector3(2.0f, 2.0f, 2.0f);
            PlaySound(2);
            haunting = false;
            _hasBeenSeen = false;
            _tooLonelyTime = Time.time + tooLonelyTimeDelay;
        }

        /// <summary>
        /// Clip ids: 0 is the short laugh, 1 the long laugh and 2 the scream; any other id plays
        /// nothing.
        /// </summary>
        public void PlaySound(int clipID)
        {
            switch (clipID)
            {
                case 0: 
                    LinkVoice.PlayOneShot(LaughSmall);
                    break;
                case 1: 
                    LinkVoice.PlayOneShot(LaughLong);
                    break;
                case 2:
                    LinkVoice.PlayOneShot(KillingSound);
                    break;
            }
        }

        /// <summary>
        /// Returns living players whose camera is within range of the statue's HeadPos child, has
        /// no room or collider geometry in between, and points at the statue. Pointing means the
        /// angle between the reversed camera forward and the head-to-camera vector is under width
        /// degrees.
        /// </summary>
        public PlayerControllerB[] GetLineOfSightOfAny(float width = 45, int range = 60)
        {
            var eyesOnMe = new List<PlayerControllerB>(4);
            for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
            {
                var player = StartOfRound.Instance.allPlayerScripts[i];
                if (player.isPlayerDead) { continue; }

                Vector3 hisPos = player.gameplayCamera.transform.position;
                Vector3 myPos = transform.Find("HeadPos").position;
                Transform hisEyes = player.gameplayCamera.transform;

                if (Vector3.Distance(myPos, hisPos) >= range) { continue; }
                if (Physics.Linecast(myPos, hisPos, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore)) { continue; }

                // Example: a camera aimed straight at the head gives 0° and counts; one facing
                // directly away gives 180° and does not.
                if (Vector3.Angle(-hisEyes.forward, hisPos - myPos) < width)
                {
                    eyesOnMe.Add(player);
                }
            }

            return eyesOnMe.ToArray();
        }
    }
}
