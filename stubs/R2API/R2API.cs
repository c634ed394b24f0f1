// Stand-in for R2API: content addition into the stand-in game's catalogs, language strings, elites and
// their tiers, the stat hook applied in CharacterBody.RecalculateStats, director types, legacy loads.
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddItemDef(ItemDef itemDef) => Add(ItemCatalog.allItemDefs, itemDef);
        public static bool AddEquipmentDef(EquipmentDef equipmentDef) => Add(EquipmentCatalog.equipmentDefs, equipmentDef);
        public static bool AddBuffDef(BuffDef buffDef) => Add(BuffCatalog.buffDefs, buffDef);
        public static bool AddUnlockableDef(UnlockableDef unlockableDef) => Add(UnlockableCatalog.unlockableDefs, unlockableDef);
        public static bool AddBody(GameObject bodyPrefab) => Add(BodyCatalog.bodyPrefabs, bodyPrefab);
        public static bool AddMaster(GameObject masterPrefab) => Add(MasterCatalog.masterPrefabs, masterPrefab);

        public static void AddEntityState<T>(out bool wasAdded) where T : EntityStates.EntityState => wasAdded = Add(EntityStates.EntityStateCatalog.stateTypes, typeof(T));

        static bool Add<T>(List<T> catalog, T content)
        {
            if (catalog.Contains(content)) return false;
            catalog.Add(content);
            return true;
        }
    }

    public static class LanguageAPI
    {
        /// <summary>
        /// The string goes only into the English table here, unlike R2API, which adds it for all
        /// languages.
        /// </summary>
        public static void Add(string key, string value) => Language.english[key] = value;
    }

    public enum VanillaEliteTier { Tier1, Tier2 }

    public class CustomElite(EliteDef eliteDef, IEnumerable<CombatDirector.EliteTierDef> eliteTierDefs, Texture2D eliteRamp)
    {
        public EliteDef EliteDef = eliteDef;
        public IEnumerable<CombatDirector.EliteTierDef> EliteTierDefs = eliteTierDefs;
        public Texture2D EliteRamp = eliteRamp;
    }

    public static class EliteAPI
    {
        public static IEnumerable<CombatDirector.EliteTierDef> GetEliteTierEnumerable(VanillaEliteTier tier) => [CombatDirector.eliteTiers[tier == VanillaEliteTier.Tier1 ? 0 : 2]];

        // Only Tier1 has an Honor counterpart.
        public static IEnumerable<CombatDirector.EliteTierDef> GetHonorEliteTierEnumerable(VanillaEliteTier tier) => tier == VanillaEliteTier.Tier1 ? [CombatDirector.eliteTiers[1]] : [];

        public static void Add(CustomElite elite)
        {
            EliteCatalog.eliteDefs.Add(elite.EliteDef);
            EliteCatalog.ramps[elite.EliteDef] = elite.EliteRamp;
            foreach (var tier in elite.EliteTierDefs) tier.eliteTypes = [.. tier.eliteTypes, elite.EliteDef];
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float damageMultAdd, healthMultAdd, moveSpeedMultAdd, attackSpeedMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public static class DirectorAPI
    {
        public enum MonsterCategory { BasicMonsters, Minibosses, Champions }

        public class DirectorCardHolder
        {
            public DirectorCard Card;
            public MonsterCategory MonsterCategory;
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => GameAssets.Get(path) as T;
    }
}
