// Stand-in for the game's content (RoR2): the defs, catalogs with indices and availability, language,
// and the application's load. Plain data; the catalogs are fed by the game's own assets (GameAssets)
// and by R2API's ContentAddition.
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    /// <summary>
    /// Only some of the game's tiers; Lunar and NoTier carry other numbers than in the game, where
    /// Tier3 and Boss come before them, so casting from an int does not match.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Lunar, NoTier }
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum HullClassification { Human }
    public enum DamageColorIndex { Default, CritHeal }
    public enum AttackerFiltering { Default, NeverHitSelf }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, LunarItem, Equipment }
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ItemTierDef _itemTierDef;
        public ItemTier deprecatedTier;
        public bool hidden, canRemove = true;
        public UnlockableDef unlockableDef;
        public AssetReferenceT<Sprite> pickupIconSpriteReference = new();
        public AssetReferenceT<GameObject> pickupModelReference = new();
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;

        public ItemTier tier => _itemTierDef ? _itemTierDef.tier : deprecatedTier;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public bool canDrop, appearsInSinglePlayer, appearsInMultiPlayer, isLunar, isBoss, enigmaCompatible, canBeRandomlyTriggered;
        public ColorCatalog.ColorIndex colorIndex;
        public float cooldown, dropOnDeathChance;
        public BuffDef passiveBuffDef;
        public UnlockableDef unlockableDef;
        public AssetReferenceT<Sprite> pickupIconSpriteReference = new();
        public AssetReferenceT<GameObject> pickupModelReference = new();
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public EliteDef eliteDef;
        public bool isDebuff, canStack;
        public Color buffColor;
        public Sprite iconSprite;
    }

    public class EliteDef : ScriptableObject
    {
        public string modifierToken;
        public Color32 color;
        public EquipmentDef eliteEquipmentDef;
        public float healthBoostCoefficient = 1f, damageBoostCoefficient = 1f;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName, nameToken;
    }

    public class ExpansionDef : ScriptableObject { }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags, forbiddenFlags;
        public bool sendOverNetwork;
        public int directorCreditCost;
    }

    public class CharacterSpawnCard : SpawnCard { }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;
    }

    // The stand-in game's drop tables are even over their items.
    public class PickupDropTable : ScriptableObject
    {
        public List<ItemDef> items = [];

        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => items.Count == 0 ? default : new(PickupCatalog.FindPickupIndex(items[rng.RangeInt(0, items.Count)].itemIndex));
    }

    public struct PickupIndex(int value)
    {
        public readonly int value = value;
        public bool isValid => value >= 0;
    }

    public static class PickupCatalog
    {
        /// <summary>
        /// The item index is used as the pickup index itself here, where the game looks the item up
        /// in its pickup catalog.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new((int)itemIndex);
    }

    public struct UniquePickup(PickupIndex pickupIndex)
    {
        public PickupIndex pickupIndex = pickupIndex;
        public bool isValid => pickupIndex.isValid;
    }

    public class ResourceAvailability
    {
        bool available;
        event Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        internal void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class ItemCatalog
    {
        public static List<ItemDef> allItemDefs = [];
        public static readonly ResourceAvailability availability = new();

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < allItemDefs.Count ? allItemDefs[(int)index] : null;
    }

    public static class EquipmentCatalog
    {
        public static List<EquipmentDef> equipmentDefs = [];
        public static readonly ResourceAvailability availability = new();

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipmentDefs.Count ? equipmentDefs[(int)index] : null;
    }

    public static class BuffCatalog
    {
        public static List<BuffDef> buffDefs = [];
    }

    public static class EliteCatalog
    {
        public static List<EliteDef> eliteDefs = [];
        public static Dictionary<EliteDef, Texture2D> ramps = [];
    }

    public static class UnlockableCatalog
    {
        public static List<UnlockableDef> unlockableDefs = [];
    }

    public static class BodyCatalog
    {
        public static List<GameObject> bodyPrefabs = [];
    }

    public static class MasterCatalog
    {
        public record struct MasterIndex(int i)
        {
            public static readonly MasterIndex none = new(-1);
        }

        public static List<GameObject> masterPrefabs = [];

        public static MasterIndex FindMasterIndex(GameObject masterPrefab) => new(masterPrefabs.IndexOf(masterPrefab));
    }

    public class Language
    {
        internal static readonly Dictionary<string, string> english = [];

        /// <summary>
        /// The game's one-argument form uses the current language; here it is always English.
        /// </summary>
        public static string GetString(string token) => GetString(token, "en");
        // Only English is held; a token with no text is shown as it is.
        public static string GetString(string token, string language) => token != null && english.TryGetValue(token, out var text) ? text : token;
    }

    public static class RoR2Application
    {
        public static Action onLoad;

        // Host only: the game's content load ends. Each def gets its catalog index, the catalogs
        // become available, then onLoad fires.
        public static void FinishLoad()
        {
            GameAssets.Load();
            for (var i = 0; i < ItemCatalog.allItemDefs.Count; i++) ItemCatalog.allItemDefs[i].itemIndex = (ItemIndex)i;
            for (var i = 0; i < EquipmentCatalog.equipmentDefs.Count; i++) EquipmentCatalog.equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
            for (var i = 0; i < BuffCatalog.buffDefs.Count; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            ItemCatalog.availability.MakeAvailable();
            EquipmentCatalog.availability.MakeAvailable();
            onLoad?.Invoke();
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            /// <summary>
            /// Each access looks the asset up again in GameAssets, where the game's fields are set
            /// once at load.
            /// </summary>
            public static BuffDef Entangle => GameAssets.Get("RoR2/Base/Common/bdEntangle.asset") as BuffDef;
            public static BuffDef Nullified => GameAssets.Get("RoR2/Base/Common/bdNullified.asset") as BuffDef;
            public static BuffDef LunarSecondaryRoot => GameAssets.Get("RoR2/Base/Common/bdLunarSecondaryRoot.asset") as BuffDef;
            public static BuffDef Poisoned => GameAssets.Get("RoR2/Base/Common/bdPoisoned.asset") as BuffDef;
        }
    }

    public static class DLC1Content
    {
        public static class Equipment
        {
            public static EquipmentDef LunarPortalOnUse => GameAssets.Get("RoR2/DLC1/LunarPortalOnUse/LunarPortalOnUse.asset") as EquipmentDef;
        }
    }

    public static class DLC3Content
    {
        public static class Buffs
        {
            public static BuffDef VultureRoot => GameAssets.Get("RoR2/DLC3/bdVultureRoot.asset") as BuffDef;
            public static BuffDef Jailed => GameAssets.Get("RoR2/DLC3/bdJailed.asset") as BuffDef;
        }
    }
}

namespace RoR2.Navigation
{
    public class MapNodeGroup
    {
        public enum GraphType { Ground, Air }
    }

    [Flags]
    public enum NodeFlags { None = 0, NoCharacterSpawn = 4 }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }
}

namespace RoR2.Artifacts
{
    // The game's artifacts; nothing of them is called, the plug-in only names the namespace.
    public static class ArtifactTrialMissionController { }
}
