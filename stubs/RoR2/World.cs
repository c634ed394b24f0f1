// Stand-in for the game's run and stages (RoR2, RoR2.UI): the run with its seed, stages that clear the
// scene, seeded random numbers, the director's spawning, elite tiers, the teleporter, chat, the
// objective panel and pickup droplets (recorded, for the host to show).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    // xoroshiro128+, seeded through splitmix64.
    public class Xoroshiro128Plus
    {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        static ulong SplitMix(ref ulong x)
        {
            var z = x += 0x9E3779B97F4A7C15ul;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
            return z ^ (z >> 31);
        }

        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = Rotl(a, 24) ^ b ^ (b << 16);
                s1 = Rotl(b, 37);
                return result;
            }
        }

        // In [0, 1).
        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1 << 24);

        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;

        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;

        public ulong seed;
        public int stageClearCount;
        public Xoroshiro128Plus treasureRng;
        public List<ExpansionDef> disabledExpansions = [];

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => !disabledExpansions.Contains(expansionDef);

        // Host only: a new run with the seed; it outlives the stages.
        public static Run Begin(ulong seed)
        {
            if (instance) Destroy(instance.gameObject);
            var go = new GameObject("Run");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Run>();
            instance.seed = seed;
            instance.treasureRng = new(seed ^ 0x5DEECE66Dul);
            return instance;
        }
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public static event Action<Stage> onServerStageBegin;

        public SceneDef sceneDef;

        // Host only: the scene changes to the named stage: the old scene is cleared, the stage and its
        // director are made, then the server's stage begins.
        public static Stage Begin(string sceneName)
        {
            Object.ClearScene();
            instance = new GameObject("Stage").AddComponent<Stage>();
            instance.sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            instance.sceneDef.name = instance.sceneDef.cachedName = sceneName;
            new GameObject("Director").AddComponent<DirectorCore>();
            onServerStageBegin?.Invoke(instance);
            return instance;
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate }

        public PlacementMode placementMode;
        public float minDistance, maxDistance;
        public Transform spawnOnTarget;
    }

    public class DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
    {
        public SpawnCard spawnCard = spawnCard;
        public DirectorPlacementRule placementRule = placementRule;
        public Xoroshiro128Plus rng = rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
    }

    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard, Far }

        public static DirectorCore instance;

        public void OnEnable() => instance = this;

        // The card's master and its body, at a seeded point between the rule's min and max distance
        // around its target, on the override team.
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            var rule = request.placementRule;
            var around = rule.spawnOnTarget ? rule.spawnOnTarget.position : Vector3.zero;
            var position = around + Quaternion.AngleAxis(request.rng.RangeFloat(0f, 360f), Vector3.up) * Vector3.forward * request.rng.RangeFloat(rule.minDistance, rule.maxDistance);
            if (!request.spawnCard || !request.spawnCard.prefab) return null;
            var master = Instantiate(request.spawnCard.prefab).GetComponent<CharacterMaster>();
            master.teamIndex = request.teamIndexOverride ?? TeamIndex.Monster;
            master.SpawnBody(position);
            return master.gameObject;
        }
    }

    public class CombatDirector
    {
        public class EliteTierDef
        {
            // A label for the host; the game's tiers have none.
            public string name;
            public EliteDef[] eliteTypes = [];
        }

        // Tier 1, its Honor counterpart, Tier 2.
        public static EliteTierDef[] eliteTiers = [new() { name = "Tier1" }, new() { name = "Tier1 Honor" }, new() { name = "Tier2" }];
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;

        public bool shouldAttemptToSpawnShopPortal;

        public void OnEnable() => instance = this;
    }

    public static class Chat
    {
        public class SimpleChatMessage
        {
            public string baseToken;
        }

        // The English text of every broadcast, for the host to show.
        public static List<string> log = [];

        public static void SendBroadcastChat(SimpleChatMessage message) => log.Add(Language.GetString(message.baseToken));
    }

    public class GenericPickupController
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public Quaternion rotation;
        }
    }

    public class PickupDropletController
    {
        // Every droplet launched, for the host to show.
        public static List<(GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)> droplets = [];

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) => droplets.Add((pickupInfo, position, velocity));
    }
}

namespace RoR2.UI
{
    // A player's objective panel: it collects the objective sources for its master, keeps a tracker of
    // each source's objectiveType, and shows a tracker's text again when it is dirty.
    public class ObjectivePanelController(CharacterMaster master)
    {
        public struct ObjectiveSourceDescriptor
        {
            public Object source;
            public CharacterMaster master;
            public Type objectiveType;
        }

        public abstract class ObjectiveTracker
        {
            public ObjectiveSourceDescriptor sourceDescriptor;

            public abstract string GenerateString();
            public virtual bool IsDirty() => false;
        }

        public static event Action<CharacterMaster, List<ObjectiveSourceDescriptor>> collectObjectiveSources;

        readonly List<ObjectiveTracker> trackers = [];

        // Host only: one refresh of the panel; gives the lines shown anew.
        public List<string> Refresh()
        {
            var sources = new List<ObjectiveSourceDescriptor>();
            collectObjectiveSources?.Invoke(master, sources);
            trackers.RemoveAll(t => !sources.Any(s => s.source == t.sourceDescriptor.source));
            var shown = new List<string>();
            foreach (var source in sources.Where(s => !trackers.Any(t => t.sourceDescriptor.source == s.source)))
            {
                var tracker = (ObjectiveTracker)Activator.CreateInstance(source.objectiveType);
                tracker.sourceDescriptor = source;
                trackers.Add(tracker);
                shown.Add(tracker.GenerateString());
            }
            shown.AddRange(trackers.Where(t => t.IsDirty()).Select(t => t.GenerateString()));
            return shown;
        }
    }
}
