// Stand-in for the game's combat (RoR2, RoR2.Orbs): the equipment slot with its hooks, target finder
// and indicator, bullet and blast attacks on the bodies in the scene, damage and death events, friendly
// fire, effects (recorded, not shown) and homing orbs moved on the fixed steps.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Orbs;
using UnityEngine;
using Hooks = On.RoR2.Hooks;
using HookSlot = On.RoR2.EquipmentSlot;

namespace RoR2
{
    public class EquipmentSlot : MonoBehaviour
    {
        public struct UserTargetInfo(HurtBox source)
        {
            public HurtBox hurtBox = source;
            public Transform transformToIndicateAt = source ? source.transform : null;
        }

        public UserTargetInfo currentTarget;
        public GameObject remoteClientTargetOverride;
        public bool equipmentDisabled;
        // The host's aim input.
        public Vector3 aimDirection = Vector3.forward;
        BullseyeSearch finder;
        Indicator indicator;

        public BullseyeSearch targetFinder => finder ??= new();
        public Indicator targetIndicator => indicator ??= new();
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EquipmentIndex equipmentIndex => characterBody.inventory ? characterBody.inventory.currentEquipmentIndex : EquipmentIndex.None;

        public Ray GetAimRay() => new(characterBody.corePosition, aimDirection);

        public void InvalidateCurrentTarget() => currentTarget = default;

        // Enemies' bullseyes within 10 degrees of the aim, nearest first.
        public void ConfigureTargetFinderForEnemies()
        {
            var ray = GetAimRay();
            targetFinder.teamMaskFilter = TeamMask.GetEnemyTeams(characterBody.teamComponent.teamIndex);
            targetFinder.searchOrigin = ray.origin;
            targetFinder.searchDirection = ray.direction;
            targetFinder.maxAngleFilter = 10f;
            targetFinder.sortMode = BullseyeSearch.SortMode.Distance;
            targetFinder.RefreshCandidates();
        }

        // The use of the equipment key: the held equipment's action, which says whether it was used.
        public bool ExecuteIfReady()
        {
            var def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            return def && PerformEquipmentAction(def);
        }

        /// <summary>
        /// With no hook attached, the original here only clears the target and hides the indicator,
        /// whereas the game's own searches out a target for the held equipment.
        /// </summary>
        public void UpdateTargets(EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget) =>
            Hooks.Chain(HookSlot.updateTargets, (HookSlot.orig_UpdateTargets)((self, _, _) => { self.InvalidateCurrentTarget(); self.targetIndicator.active = false; }), (hook, orig) => (self, index, anticipate) => hook(orig, self, index, anticipate))(this, targetingEquipmentIndex, userShouldAnticipateTarget);

        /// <summary>
        /// The original here acts only for the Lunar portal equipment and gives false for every
        /// other def, where the game has an action for each equipment.
        /// </summary>
        public bool PerformEquipmentAction(EquipmentDef equipmentDef) =>
            Hooks.Chain(HookSlot.performEquipmentAction, (HookSlot.orig_PerformEquipmentAction)((self, def) => def == DLC1Content.Equipment.LunarPortalOnUse && self.FireLunarPortalOnUse()), (hook, orig) => (self, def) => hook(orig, self, def))(this, equipmentDef);

        public bool FireLunarPortalOnUse() =>
            Hooks.Chain(HookSlot.fireLunarPortalOnUse, (HookSlot.orig_FireLunarPortalOnUse)(_ => TeleporterInteraction.instance && (TeleporterInteraction.instance.shouldAttemptToSpawnShopPortal = true)), (hook, orig) => self => hook(orig, self))(this);
    }

    public class Indicator
    {
        public GameObject visualizerPrefab;
        public bool active;
        public Transform targetTransform;
    }

    public struct TeamMask
    {
        int mask;

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex) => new() { mask = ~(1 << (int)teamIndex) };
        public static TeamMask all => new() { mask = ~0 };

        public bool HasTeam(TeamIndex teamIndex) => (mask & (1 << (int)teamIndex)) != 0;
    }

    // Finds the living bullseye hurt boxes in the scene that pass the filters.
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance }

        public TeamMask teamMaskFilter = TeamMask.all;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;
        List<HurtBox> candidates = [];

        /// <summary>
        /// Nothing here tests line of sight, so a target behind a wall is still found, unlike the
        /// game's search, which can filter by it.
        /// </summary>
        public void RefreshCandidates()
        {
            var found = HurtBox.inScene.Where(h => h.isBullseye && h.healthComponent && h.healthComponent.alive && teamMaskFilter.HasTeam(h.healthComponent.body.teamComponent.teamIndex))
                .Where(h => Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter)
                .Where(h => searchDirection.magnitude == 0f || Vector3.Dot((h.transform.position - searchOrigin).normalized, searchDirection.normalized) >= Math.Cos(maxAngleFilter * Mathf.Deg2Rad) - 1e-6);
            candidates = [.. sortMode == SortMode.Distance ? found.OrderBy(h => Vector3.Distance(h.transform.position, searchOrigin)) : found];
        }

        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public bool crit;
    }

    public class DamageReport(DamageInfo damageInfo, HealthComponent victim)
    {
        public DamageInfo damageInfo = damageInfo;
        public CharacterBody victimBody = victim.body;
    }

    public class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathServer;

        internal static void CharacterDied(DamageReport report) => onCharacterDeathServer?.Invoke(report);
    }

    public static class FriendlyFireManager
    {
        // Friendly fire is off: a hit goes through to an enemy and not to an ally.
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => victim.body.teamComponent.teamIndex != attackerTeamIndex;
    }

    public struct LayerIndex
    {
        public int intVal;

        public static LayerIndex world => new() { intVal = 11 };
        public LayerMask mask => new() { value = 1 << intVal };
    }

    // A thick ray from origin along aimVector: the hurt boxes within radius of it and maxDistance
    // along it, nearest first, one per body, never the owner's; it stops where hitCallback says so.
    public class BulletAttack
    {
        public enum FalloffModel { None }

        public struct BulletHit
        {
            public Collider collider;
            public HurtBox hitHurtBox;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHitCallback;

        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float maxDistance = 200f, radius, damage, procCoefficient = 1f;
        public bool smartCollision, isCrit;
        public LayerMask stopperMask;
        public FalloffModel falloffModel;
        public DamageColorIndex damageColorIndex;
        public HitCallback hitCallback = defaultHitCallback;

        // Deals the damage to an enemy hit; goes on unless the collider's layer is in stopperMask.
        static bool DefaultHitCallback(BulletAttack attack, ref BulletHit hit)
        {
            var health = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            var team = attack.owner ? attack.owner.GetComponent<TeamComponent>() : null;
            if (health && FriendlyFireManager.ShouldDirectHitProceed(health, team ? team.teamIndex : TeamIndex.None))
                health.TakeDamage(new DamageInfo { damage = attack.damage, attacker = attack.owner, crit = attack.isCrit });
            return !hit.collider || ((1 << hit.collider.gameObject.layer) & attack.stopperMask) == 0;
        }

        /// <summary>
        /// No ray or sphere is cast against the world here, so terrain never blocks a shot;
        /// falloffModel, procCoefficient, smartCollision and the effect prefabs are read nowhere,
        /// and each hit deals the flat damage.
        /// </summary>
        public void Fire()
        {
            var direction = aimVector.normalized;
            var struck = new HashSet<HealthComponent>();
            var hits = HurtBox.inScene.Where(h => h.healthComponent && h.healthComponent.gameObject != owner)
                .Select(h => (hurtBox: h, along: Vector3.Dot(h.transform.position - origin, direction)))
                .Where(x => x.along >= 0f && x.along <= maxDistance && Vector3.Distance(origin + direction * x.along, x.hurtBox.transform.position) <= radius)
                .OrderBy(x => x.along).ToList();
            foreach (var (hurtBox, _) in hits)
            {
                if (!struck.Add(hurtBox.healthComponent)) continue;
                var hit = new BulletHit { collider = hurtBox.GetComponent<Collider>(), hitHurtBox = hurtBox };
                if (!hitCallback(this, ref hit)) break;
            }
        }
    }

    // Damages each living body of another team than teamIndex within radius of position, never the
    // attacker itself.
    public class BlastAttack
    {
        public enum FalloffModel { None }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;

        /// <summary>
        /// The attacker is always skipped whatever attackerFiltering says, and force, falloff,
        /// procs and inflictor are ignored; distance goes to corePosition rather than to hurt box
        /// colliders as in the game.
        /// </summary>
        public void Fire()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList.ToList())
                if (body.gameObject != attacker && body.healthComponent.alive && body.teamComponent.teamIndex != teamIndex && Vector3.Distance(body.corePosition, position) <= radius)
                    body.healthComponent.TakeDamage(new DamageInfo { damage = baseDamage, attacker = attacker, crit = crit });
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        // What was spawned, for the host to show.
        public static List<(GameObject prefab, EffectData data)> spawned = [];

        /// <summary>
        /// Nothing is instantiated and transmit is ignored here, while the game spawns the effect
        /// and sends it to clients when transmit is set.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => spawned.Add((effectPrefab, effectData));
    }
}

namespace RoR2.Orbs
{
    // Travels from origin to its target's hurt box over its duration, then arrives.
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float age;

        public virtual void Begin() => duration = Mathf.Max(0.1f, Vector3.Distance(origin, target.transform.position) / 30f);
        public abstract void OnArrival();
    }

    // The wisp or skull orb: its damage to the target on arrival.
    public class DevilOrb : Orb
    {
        public enum EffectType { Skull, Wisp }

        public float damageValue, procCoefficient = 1f;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public bool isCrit;
        public EffectType effectType;

        public override void OnArrival()
        {
            if (target && target.healthComponent) target.healthComponent.TakeDamage(new DamageInfo { damage = damageValue, attacker = attacker, crit = isCrit });
        }
    }

    public class OrbManager : MonoBehaviour
    {
        static OrbManager current;
        readonly List<Orb> orbs = [];

        public static OrbManager instance => current ? current : current = new GameObject("OrbManager").AddComponent<OrbManager>();

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orbs.Add(orb);
        }

        public void FixedUpdate()
        {
            foreach (var orb in orbs.ToList())
                if ((orb.age += Time.fixedDeltaTime) >= orb.duration)
                {
                    orbs.Remove(orb);
                    orb.OnArrival();
                }
        }
    }
}
