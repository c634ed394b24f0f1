// Stand-in for the game's own assets, served by key through Addressables and LegacyResourcesAPI: each
// in its plainest form, a def of the asked type named after its file, a blank Sprite or Texture2D for a
// png, a prefab as a game object with the components read from it. The game's own content is put into
// its catalogs, with its English names.
using System;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public static class GameAssets
    {
        static Dictionary<string, UnityEngine.Object> table;

        public static UnityEngine.Object Get(string key)
        {
            Load();
            return key != null && table.TryGetValue(key, out var asset) ? asset : null;
        }

        // Host only: the game loads its own content, before any plug-in.
        public static void Load()
        {
            if (table != null) return;
            table = [];
            foreach (var png in new[] { "Junk_DLC1/texAffixSecretSpeedIcon", "Junk_DLC1/texBuffAffixSecretSpeed", "Junk_DLC1/IrradiatingLaser/texIrradiatingLaserIcon", "Junk_DLC1/LunarWings/texLunarWingsIcon", "Juhz_CTL8/CfkAdUys/mdrAgdGnZxaLwmy" })
                Add<Sprite>(png + ".png");
            Add("Junk_DLC4/Cart/texWakeCartBodyIcon.png", new Texture2D(1, 1));
            foreach (var prefab in new[] { "Junk_DLC1/PickupAffixSecretSpeed", "Junk_DLC1/IrradiatingLaser/PickupIrradiatingLaser", "Junk_DLC1/LunarWings/PickupLunarWings", "Junr_NVG3/UaiYoVqr/PvslwvGbjCfKit", "Base/Golem/TracerGolem", "Base/Croco/CrocoDiseaseImpactEffect", "Base/Croco/CrocoLeapExplosion", "Base/Common/VFX/TeleportOutBoom" })
                Add(prefab + ".prefab", Prefab(prefab));
            table["Prefabs/LightningIndicator"] = Prefab("LightningIndicator");

            foreach (var name in new[] { "Entangle", "Nullified", "LunarSecondaryRoot", "Poisoned" }) BuffDef("Base/Common/bd" + name, true);
            BuffDef("DLC3/bdVultureRoot", true);
            BuffDef("DLC3/bdJailed", true);
            BuffDef("Base/EliteFire/bdEliteFire", false);
            BuffDef("Junk_DLC1/bdEliteSecretSpeed", false);

            Equipment("DLC1/LunarPortalOnUse/LunarPortalOnUse", "LUNARPORTALONUSE", "Elegy of Extinction", "Prepares a Lunar portal at the teleporter.", 60f, true);
            Equipment("Junk_DLC1/IrradiatingLaser/IrradiatingLaser", "IRRADIATINGLASER", "Overloading Excavator", null, 45f, false);
            Equipment("Junk_DLC1/OrbOnUse/OrbOnUse", "ORBONUSE", null, null, 45f, false);
            Equipment("Junk_DLC1/EliteSecretSpeedEquipment", "AFFIXSECRETSPEED", null, null, 0f, false);
            var fireAspect = Equipment("Base/EliteFire/EliteFireEquipment", "AFFIXRED", "Ifrit's Distinction", "Become an aspect of fire.", 0f, true);
            fireAspect.dropOnDeathChance = 0.00025f;
            fireAspect.passiveBuffDef = (BuffDef)table["RoR2/Base/EliteFire/bdEliteFire.asset"];
            var fire = Add<EliteDef>("Base/EliteFire/edFire.asset");
            fire.eliteEquipmentDef = fireAspect;
            fire.healthBoostCoefficient = 4f;
            fire.damageBoostCoefficient = 2f;
            EliteCatalog.eliteDefs.Add(fire);
            // Both elite tiers hold only the fire elite here, where the game's tiers list several
            // elites each.
            CombatDirector.eliteTiers[0].eliteTypes = [fire];
            CombatDirector.eliteTiers[1].eliteTypes = [fire];
            Add<EliteDef>("Junk_DLC1/edSecretSpeed.asset").color = Color.clear;

            Add<ItemTierDef>("Base/Common/LunarTierDef.asset").tier = ItemTier.Lunar;
            var wings = Add<ItemDef>("Junk_DLC1/LunarWings/LunarWings.asset");
            wings.nameToken = "ITEM_LUNARWINGS_NAME";
            wings.pickupToken = "ITEM_LUNARWINGS_PICKUP";
            wings.hidden = true;
            wings.deprecatedTier = ItemTier.NoTier;
            // This drop table picks evenly among just three tier-2 items, far fewer than the
            // game's.
            var chest2 = Add<PickupDropTable>("Base/Chest2/dtChest2.asset");
            foreach (var (token, english) in new[] { ("BANDOLIER", "Bandolier"), ("INFUSION", "Infusion"), ("UKULELE", "Ukulele") })
            {
                var item = Add<ItemDef>($"Base/{english}/{english}.asset");
                item.nameToken = $"ITEM_{token}_NAME";
                item.deprecatedTier = ItemTier.Tier2;
                Language.english[item.nameToken] = english;
                ItemCatalog.allItemDefs.Add(item);
                chest2.items.Add(item);
            }

            var expansion = Add<ExpansionDef>("DLC3/Common/DLC3.asset");
            var cart = Body("Junk_DLC4/Cart/CartBody", "CART_CUT_NAME", "Cart", 4f, 1, 200f, false);
            cart.AddComponent<ExpansionRequirementComponent>().requiredExpansion = expansion;
            Master("Junk_DLC4/Cart/CartMaster", null, TeamIndex.Monster, false);

            var golem = Body("Base/Golem/GolemBody", "GOLEM_BODY_NAME", "Stone Golem", 6f, 1, 480f, true);
            var golemCard = Add<CharacterSpawnCard>("Base/Golem/cscGolem.asset");
            golemCard.prefab = Master("Base/Golem/GolemMaster", golem, TeamIndex.Monster, true);
            golemCard.directorCreditCost = 40;
            var player = Master("Base/Core/PlayerMaster", Body("Base/Merc/MercBody", "MERC_BODY_NAME", "Mercenary", 7f, 2, 110f, true), TeamIndex.Player, true);
            player.AddComponent<PlayerCharacterMasterController>();
        }

        static T Add<T>(string key) where T : UnityEngine.Object, new() => Add(key, new T());

        static T Add<T>(string key, T asset) where T : UnityEngine.Object
        {
            if (asset.name == "") asset.name = key.Substring(key.LastIndexOf('/') + 1, key.LastIndexOf('.') - key.LastIndexOf('/') - 1);
            table["RoR2/" + key] = asset;
            return asset;
        }

        // A prefab asset named after the last part of its path.
        static GameObject Prefab(string path) => new(path.Substring(path.LastIndexOf('/') + 1)) { isAsset = true };

        static void BuffDef(string path, bool debuff)
        {
            var buff = Add<BuffDef>(path + ".asset");
            buff.isDebuff = debuff;
            // A blank sprite in place of the game's buff icon.
            buff.iconSprite = new Sprite();
            if (!path.StartsWith("Junk")) BuffCatalog.buffDefs.Add(buff);
        }

        static EquipmentDef Equipment(string path, string token, string english, string description, float cooldown, bool inGame)
        {
            var def = Add<EquipmentDef>(path + ".asset");
            def.nameToken = $"EQUIPMENT_{token}_NAME";
            def.pickupToken = $"EQUIPMENT_{token}_PICKUP";
            def.descriptionToken = $"EQUIPMENT_{token}_DESC";
            def.cooldown = cooldown;
            if (english != null) Language.english[def.nameToken] = english;
            if (description != null) Language.english[def.descriptionToken] = Language.english[def.pickupToken] = description;
            if (inGame) EquipmentCatalog.equipmentDefs.Add(def);
            return def;
        }

        // A body: stats, health, team, equipment slot, hurt state, a "Body" state machine and a hurt
        // box group whose main hurt box has a box collider.
        static GameObject Body(string path, string token, string english, float moveSpeed, int jumps, float health, bool inGame)
        {
            var go = Add(path + ".prefab", Prefab(path));
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            body.baseMoveSpeed = moveSpeed;
            body.baseJumpCount = jumps;
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            Language.english[token] = english;
            var healthComponent = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<EquipmentSlot>();
            go.AddComponent<SetStateOnHurt>();
            go.AddComponent<EntityStateMachine>().customName = "Body";
            var groupObject = new GameObject("HurtBoxGroup");
            groupObject.transform.SetParent(go.transform, false);
            var group = groupObject.AddComponent<HurtBoxGroup>();
            var main = new GameObject("MainHurtBox");
            main.transform.SetParent(groupObject.transform, false);
            main.AddComponent<BoxCollider>();
            group.mainHurtBox = main.AddComponent<HurtBox>();
            group.mainHurtBox.healthComponent = healthComponent;
            group.mainHurtBox.hurtBoxGroup = group;
            group.mainHurtBox.isBullseye = inGame;
            group.hurtBoxes = [group.mainHurtBox];
            group.bullseyeCount = inGame ? 1 : 0;
            if (inGame) BodyCatalog.bodyPrefabs.Add(go);
            return go;
        }

        static GameObject Master(string path, GameObject body, TeamIndex team, bool inGame)
        {
            var go = Add(path + ".prefab", Prefab(path));
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = body;
            master.teamIndex = team;
            go.AddComponent<Inventory>();
            if (inGame) MasterCatalog.masterPrefabs.Add(go);
            return go;
        }
    }
}
