// Stand-in for the game's characters (RoR2, EntityStates): bodies with stats rebuilt by
// RecalculateStats, buffs and timed buffs, health and death, teams, inventories, masters and players,
// hurt boxes, and the plain components a body prefab carries.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0 }

        static readonly System.Random critRng = new();

        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseDamage = 12f, levelDamage = 2.4f;
        public float baseMoveSpeed = 7f, baseAttackSpeed = 1f, baseJumpPower = 15f, baseCrit;
        public int baseJumpCount = 1;
        public float level = 1f, radius = 1f;
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public HullClassification hullClassification;
        public CharacterMaster master;

        // Rebuilt by RecalculateStats.
        public float maxHealth, damage, moveSpeed, attackSpeed, jumpPower, crit;
        public int maxJumpCount;

        List<BuffDef> buffs = [];
        List<(BuffDef buff, float timeLeft)> timedBuffs = [];

        public static IEnumerable<CharacterBody> readOnlyInstancesList => Resources.FindObjectsOfTypeAll<CharacterBody>().Where(x => x.gameObject.inScene);

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public Inventory inventory => master ? master.inventory : null;
        public Vector3 corePosition => transform.position;

        public void RecalculateStats() => On.RoR2.Hooks.Chain(On.RoR2.CharacterBody.recalculateStats, (On.RoR2.CharacterBody.orig_RecalculateStats)(self => self.OwnRecalculateStats()), (hook, orig) => self => hook(orig, self))(this);

        // value = (base + per level x (level - 1)) x (1 + the stat hooks' sum)
        void OwnRecalculateStats()
        {
            var args = RecalculateStatsAPI.Collect(this);
            var levels = level - 1f;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels) * (1f + args.healthMultAdd);
            damage = (baseDamage + levelDamage * levels) * (1f + args.damageMultAdd);
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd);
            attackSpeed = baseAttackSpeed * (1f + args.attackSpeedMultAdd);
            // Jump power, jump count and crit take the base values with no item effects here,
            // unlike the game.
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            crit = baseCrit;
        }

        public bool RollCrit() => crit > 0f && critRng.NextDouble() * 100.0 < crit;

        public bool HasBuff(BuffDef buffDef) => buffs.Contains(buffDef);

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef.canStack || !HasBuff(buffDef)) buffs.Add(buffDef);
            // Stats are recalculated at once here, for buffs and, through Inventory.Changed, for
            // items; the game instead marks them dirty and recalculates on a later fixed update.
            RecalculateStats();
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            buffs.Remove(buffDef);
            RecalculateStats();
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            AddBuff(buffDef);
            timedBuffs.Add((buffDef, duration));
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            foreach (var timed in timedBuffs.Where(x => x.buff == buffDef).ToList())
            {
                timedBuffs.Remove(timed);
                RemoveBuff(buffDef);
            }
        }

        // Timed buffs run out on the fixed steps.
        public void FixedUpdate()
        {
            for (var i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, timeLeft) = timedBuffs[i];
                if ((timeLeft -= Time.fixedDeltaTime) > 0f) timedBuffs[i] = (buff, timeLeft);
                else
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buff);
                }
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body.maxHealth;
        public bool alive => health > 0f;

        // A crit doubles the damage; the blow that empties the health is a death on the server.
        public void TakeDamage(DamageInfo damageInfo)
        {
            // No NetworkServer.active check and no armor here, unlike the game, where TakeDamage
            // does nothing on a client and armor reduces the damage.
            if (!alive) return;
            health -= damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            if (!alive) GlobalEventManager.CharacterDied(new DamageReport(damageInfo, this));
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class Inventory : MonoBehaviour
    {
        List<ItemDef> items = [];
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;

        public int GetItemCountEffective(ItemDef itemDef) => items.Count(x => x == itemDef);

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            for (var i = 0; i < count; i++) items.Add(itemDef);
            Changed();
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            currentEquipmentIndex = equipmentIndex;
            Changed();
        }

        void Changed()
        {
            var body = GetComponent<CharacterMaster>()?.GetBody();
            if (body) body.RecalculateStats();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();

        public CharacterBody GetBody() => body;

        // A copy of the body prefab at the position, on the master's team, with full health.
        public CharacterBody SpawnBody(Vector3 position)
        {
            body = Instantiate(bodyPrefab).GetComponent<CharacterBody>();
            body.transform.position = position;
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static List<PlayerCharacterMasterController> instances = [];

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public void OnEnable() => instances.Add(this);
        public void OnDisable() => instances.Remove(this);
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye, isSniperTarget;
        public short indexInGroup;

        internal static IEnumerable<HurtBox> inScene => Resources.FindObjectsOfTypeAll<HurtBox>().Where(x => x.gameObject.inScene);
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = [];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeFrozen = true, canBeStunned = true, canBeHitStunned = true;
    }

    public class DeathRewards : MonoBehaviour
    {
        public UnlockableDef logUnlockableDef;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType;
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = [];
    }

    // Drives the Lynx tribe's avoiders in the game; here it only holds its timer.
    public class LynxController : MonoBehaviour
    {
        private float UpdateTimer;
    }
}

namespace EntityStates
{
    public struct SerializableEntityStateType(Type stateType)
    {
        public Type stateType = stateType;
    }

    public class EntityState { }
    public class GenericCharacterMain : EntityState { }
    public class GenericCharacterDeath : EntityState { }

    public static class EntityStateCatalog
    {
        public static List<Type> stateTypes = [];
    }
}

namespace EntityStates.LynxAvoider
{
    public class RetreatFromSurvivorState : EntityState { }
}
