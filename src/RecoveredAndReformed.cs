/*
 * Sets up five pieces of game content from existing game assets: an equipment that readies the
 * lunar portal, a speed elite, a laser that irradiates targets, a lunar item that trades jumping
 * for damage and health, and an equipment that fires homing wisps. Init binds every config entry
 * first and then runs each enabled setup through Safe. Each setup fetches its assets with
 * Main.vanilla, adjusts their flags, and registers them through ContentAddition or EliteAPI. It
 * then installs its game hooks and adds its language tokens. Description text is built once from
 * the config values at setup, while the hooks read the same entries again each time they run.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Artifacts;
using RoR2.Orbs;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RecoveredAndReformed
{
    public partial class Recovered
    {
        #region config
        /// <summary>
        /// Per-piece toggles, checked only in Init; a disabled piece never runs its setup, so none
        /// of its assets are changed and none of its hooks are installed.
        /// </summary>
        public static ConfigEntry<bool> EnableElegy;
        public static ConfigEntry<bool> EnableSecretSpeed;
        public static ConfigEntry<bool> EnableIrradiatingLaser;
        public static ConfigEntry<bool> EnableLunarWings;
        public static ConfigEntry<bool> EnableOrbOnUse;

        /// <summary>
        /// Read only in SecretSpeed when the elite is registered with EliteAPI, so the tier is
        /// fixed once setup has run.
        /// </summary>
        public static ConfigEntry<VanillaEliteTier> SecretSpeedTier;
        /// <summary>
        /// A negative value makes SecretSpeed copy the Blazing elite's coefficient; zero passes the
        /// check and is used as zero.
        /// </summary>
        public static ConfigEntry<float> SecretSpeedHealth;
        public static ConfigEntry<float> SecretSpeedDamage;
        /// <summary>
        /// These two are added to the stat multipliers on every recalculation while the body holds
        /// the speed buff.
        /// </summary>
        public static ConfigEntry<float> SecretSpeedMoveSpeed;
        public static ConfigEntry<float> SecretSpeedAttackSpeed;

        /// <summary>
        /// Negative leaves the asset's own cooldown untouched; zero or above replaces it.
        /// </summary>
        public static ConfigEntry<float> IrradiatingLaserCooldown;
        /// <summary>
        /// Also chooses between the default hit callback and the damage-free path in the laser's
        /// hitCallback, and sets the proc coefficient to 0 when it is not positive.
        /// </summary>
        public static ConfigEntry<float> IrradiatingLaserDamage;
        public static ConfigEntry<float> IrradiateDuration;
        /// <summary>
        /// The pulse logic and the pulse interval clamp this to at least 1, so 0 or a negative
        /// value still gives one pulse when the duration runs out.
        /// </summary>
        public static ConfigEntry<int> IrradiatePulses;
        public static ConfigEntry<float> IrradiatePulseDamage;
        public static ConfigEntry<float> IrradiatePulseRadius;

        /// <summary>
        /// Multiplied by the effective item count, so stacks add linearly.
        /// </summary>
        public static ConfigEntry<float> LunarWingsDamage;
        public static ConfigEntry<float> LunarWingsHealth;
        /// <summary>
        /// Multiplies the final jump power after stat recalculation; exactly 1 leaves jumping as it
        /// is and also drops the jump-height line from the description.
        /// </summary>
        public static ConfigEntry<float> LunarWingsJumpPower;
        public static ConfigEntry<bool> LunarWingsNoExtraJumps;

        /// <summary>
        /// Negative keeps the asset's cooldown, as with the excavator.
        /// </summary>
        public static ConfigEntry<float> OrbOnUseCooldown;
        /// <summary>
        /// Orbs are dealt out in turn over the targets sorted by distance.
        /// </summary>
        public static ConfigEntry<int> OrbOnUseCount;
        public static ConfigEntry<float> OrbOnUseDamage;
        public static ConfigEntry<float> OrbOnUseRange;
        #endregion

        /// <summary>
        /// Every setup method reads these entries, so all Bind calls come before the first setup.
        /// Runners.Init is called whatever the toggles say, and outside Safe, so an exception from
        /// it reaches the caller of Init.
        /// </summary>
        public static void Init(ConfigFile Config)
        {
            EnableElegy = Config.Bind("Recovered Content", "Enable Elegy of Extinction", true, "Lunar equipment. Prepares a Lunar (Blue) Portal at the teleporter.");
            EnableSecretSpeed = Config.Bind("Recovered Content", "Enable Speedy Elites", true, "Cut elite type, aspect: Beyond the Limits.");
            EnableIrradiatingLaser = Config.Bind("Recovered Content", "Enable Overloading Excavator", true, "Cut equipment, fires a laser that irradiates targets.");
            EnableLunarWings = Config.Bind("Recovered Content", "Enable Blessings of Terafirmae", true, "Cut lunar item. Trade jumping for strength.");
            EnableOrbOnUse = Config.Bind("Recovered Content", "Enable Bottled Wisps", true, "Cut equipment (OrbOnUse), releases homing orbs at nearby enemies.");

            SecretSpeedTier = Config.Bind("Speedy Elite", "Elite Tier", VanillaEliteTier.Tier1, "Which elite tier speedy elites spawn in. Tier 1 tiers also add it to Honor.");
            SecretSpeedHealth = Config.Bind("Speedy Elite", "Health Multiplier", -1f, "Negative to match Blazing elites.");
            SecretSpeedDamage = Config.Bind("Speedy Elite", "Damage Multiplier", -1f, "Negative to match Blazing elites.");
            SecretSpeedMoveSpeed = Config.Bind("Speedy Elite", "Movement Speed Bonus", 1f, "1 = +100% movement speed.");
            SecretSpeedAttackSpeed = Config.Bind("Speedy Elite", "Attack Speed Bonus", 0.5f, "0.5 = +50% attack speed.");

            IrradiatingLaserCooldown = Config.Bind("Overloading Excavator", "Cooldown", 30f, "Negative to keep the cut asset's value.");
            IrradiatingLaserDamage = Config.Bind("Overloading Excavator", "Laser Damage", 0f, "Direct damage of the laser itself, 1 = 100%. The description says nothing about it, so it does none by default.");
            IrradiateDuration = Config.Bind("Overloading Excavator", "Irradiate Duration", 8f, "In seconds.");
            IrradiatePulses = Config.Bind("Overloading Excavator", "Irradiate Pulses", 3, "Pulses spread evenly over the duration, the last one when it runs out.");
            IrradiatePulseDamage = Config.Bind("Overloading Excavator", "Pulse Damage", 1f, "1 = 100%.");
            IrradiatePulseRadius = Config.Bind("Overloading Excavator", "Pulse Radius", 12f, "In meters.");

            LunarWingsDamage = Config.Bind("Blessings of Terafirmae", "Damage Per Stack", 0.25f, "0.25 = +25% damage.");
            LunarWingsHealth = Config.Bind("Blessings of Terafirmae", "Health Per Stack", 0.25f, "0.25 = +25% max health.");
            LunarWingsJumpPower = Config.Bind("Blessings of Terafirmae", "Jump Height Multiplier", 0.5f, "Applied once, regardless of stacks.");
            LunarWingsNoExtraJumps = Config.Bind("Blessings of Terafirmae", "Remove Extra Jumps", true, "The holder can only jump once.");

            OrbOnUseCooldown = Config.Bind("Bottled Wisps", "Cooldown", -1f, "Negative to keep the cut asset's value (45).");
            OrbOnUseCount = Config.Bind("Bottled Wisps", "Orb Count", 6, "Orbs are split between the nearest enemies.");
            OrbOnUseDamage = Config.Bind("Bottled Wisps", "Orb Damage", 2.5f, "Per orb, 1 = 100%.");
            OrbOnUseRange = Config.Bind("Bottled Wisps", "Range", 40f, "In meters.");

            // Setup order between pieces does not change behaviour. The excavator and wisp hooks
            // on PerformEquipmentAction each handle only their own def and pass everything else to
            // orig, so both can be installed together.
            if (EnableElegy.Value) Safe(Elegy, "Elegy of Extinction");
            if (EnableSecretSpeed.Value) Safe(SecretSpeed, "Speedy Elite");
            if (EnableIrradiatingLaser.Value) Safe(Excavator, "Overloading Excavator");
            if (EnableLunarWings.Value) Safe(Terafirmae, "Blessings of Terafirmae");
            if (EnableOrbOnUse.Value) Safe(BottledWisps, "Bottled Wisps");

            Runners.Init(Config);
        }

        // Each content piece is set up on its own, a failure only loses that piece.
        internal static void Safe(Action init, string name)
        {
            // A throw partway through a setup leaves in place whatever that setup already did,
            // such as asset flags set or hooks added; only the remaining steps are skipped.
            try { init(); }
            catch (Exception ex) { Main.Log.LogError($"Failed to recover {name}, it will be missing: {ex}"); }
        }

        #region Lunar Elegy
        // Cut equipment that prepares the lunar portal at the teleporter.
        public static void Elegy()
        {
            // The flags make the equipment droppable in single and multiplayer runs and show it in
            // the lunar colour. The hook below short-circuits: when the check fails, the original
            // is never called and false is returned, so the activation counts as not used.
            var def = Main.vanilla<EquipmentDef>("DLC1/LunarPortalOnUse/LunarPortalOnUse", "asset");
            def.canDrop = true;
            def.appearsInSinglePlayer = true;
            def.appearsInMultiPlayer = true;
            def.isLunar = true;
            def.colorIndex = ColorCatalog.ColorIndex.LunarItem;

            // Only fires when there is a teleporter and no shop portal is prepared yet.
            On.RoR2.EquipmentSlot.FireLunarPortalOnUse += (orig, self) =>
                TeleporterInteraction.instance && !TeleporterInteraction.instance.shouldAttemptToSpawnShopPortal && orig(self);

            // The def and the text share one key, so the def resolves to the text registered on
            // the next line.
            def.loreToken = "EQUIPMENT_LUNARPORTALONUSE_LORE";
            LanguageAPI.Add(def.loreToken, "A deal with the devil is a dangerous thing, but what else is there to do if the outside is more dangerous than hell itself?\nWhat choice do you have but to sign your soul away, designate yourself to be locked away where no one will see you.\nWhy cry about it, if your eyes can't open anyways.");
        }
        #endregion

        #region Speedy Elite
        /// <summary>
        /// Assigned in SecretSpeed before the stat hook that reads the buff is installed.
        /// </summary>
        public static EquipmentDef SecretSpeedEquipment;
        public static BuffDef SecretSpeedBuff;

        // Cut elite type, the "Beyond the Limits" aspect, registered in the configured tier and its Honor counterpart.
        public static void SecretSpeed()
        {
            // fire is the Blazing elite. It supplies the fallback health and damage coefficients
            // and the drop chance.
            var def = Main.vanilla<EliteDef>("Junk_DLC1/edSecretSpeed", "asset");
            SecretSpeedEquipment = Main.vanilla<EquipmentDef>("Junk_DLC1/EliteSecretSpeedEquipment", "asset");
            SecretSpeedBuff = Main.vanilla<BuffDef>("Junk_DLC1/bdEliteSecretSpeed", "asset");
            var fire = Main.vanilla<EliteDef>("Base/EliteFire/edFire", "asset");

            // Falls back to a gold color when the asset has none; the ramp is built from it.
            var color = def.color.a > 0 ? (Color)def.color : new Color(1f, 0.85f, 0.35f);
            // This one resolved colour feeds the elite def, the buff tint and the ramp, so all
            // three match.
            def.color = color;
            def.eliteEquipmentDef = SecretSpeedEquipment;
            def.modifierToken = "ELITE_MODIFIER_SECRETSPEED";
            // Example: a Health Multiplier of -1 copies Blazing's coefficient, while 2 sets it to
            // 2 directly.
            def.healthBoostCoefficient = SecretSpeedHealth.Value >= 0f ? SecretSpeedHealth.Value : fire.healthBoostCoefficient;
            def.damageBoostCoefficient = SecretSpeedDamage.Value >= 0f ? SecretSpeedDamage.Value : fire.damageBoostCoefficient;

            // Linking the passive buff makes holding the aspect grant the speed buff, and that
            // buff is what the stat hook below checks.
            SecretSpeedEquipment.passiveBuffDef = SecretSpeedBuff;
            SecretSpeedEquipment.canDrop = false;
            SecretSpeedEquipment.enigmaCompatible = false;
            SecretSpeedEquipment.unlockableDef = null;
            // Drop chance follows Blazing elites, with a fallback.
            var fireDrop = fire.eliteEquipmentDef ? fire.eliteEquipmentDef.dropOnDeathChance : 0f;
            // A Blazing chance of 0, or no Blazing equipment at all, both fall back to the fixed
            // value.
            SecretSpeedEquipment.dropOnDeathChance = fireDrop > 0f ? fireDrop : 0.00025f;
            // A direct sprite or prefab is loaded only when the addressable reference has no valid
            // key, so a working reference is left alone.
            if (!SecretSpeedEquipment.pickupIconSpriteReference.RuntimeKeyIsValid()) SecretSpeedEquipment.pickupIconSprite = Main.vanilla<Sprite>("Junk_DLC1/texAffixSecretSpeedIcon", "png");
            if (!SecretSpeedEquipment.pickupModelReference.RuntimeKeyIsValid()) SecretSpeedEquipment.pickupModelPrefab = Main.vanilla<GameObject>("Junk_DLC1/PickupAffixSecretSpeed", "prefab");

            // eliteDef ties the buff back to the elite. With canStack false a body holds at most
            // one instance, however many sources grant it.
            SecretSpeedBuff.eliteDef = def;
            SecretSpeedBuff.isDebuff = false;
            SecretSpeedBuff.canStack = false;
            SecretSpeedBuff.buffColor = color;
            if (!SecretSpeedBuff.iconSprite) SecretSpeedBuff.iconSprite = Main.vanilla<Sprite>("Junk_DLC1/texBuffAffixSecretSpeed", "png");

            // Only the equipment and buff go through ContentAddition; the elite def itself is
            // registered by EliteAPI.Add below, together with its tiers and ramp.
            ContentAddition.AddEquipmentDef(SecretSpeedEquipment);
            ContentAddition.AddBuffDef(SecretSpeedBuff);

            // The tier list is the configured tier's own list followed by its Honor counterpart.
            EliteAPI.Add(new CustomElite(def, EliteAPI.GetEliteTierEnumerable(SecretSpeedTier.Value).Concat(EliteAPI.GetHonorEliteTierEnumerable(SecretSpeedTier.Value)), MakeRamp(color)));

            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                // At the default values a buffed body gets +1 movement and +0.5 attack speed added
                // to its multipliers, that is +100% and +50%.
                if (!body.HasBuff(SecretSpeedBuff)) return;
                args.moveSpeedMultAdd += SecretSpeedMoveSpeed.Value;
                args.attackSpeedMultAdd += SecretSpeedAttackSpeed.Value;
            };

            // The {0} placeholder takes the base body name, so the result reads as Speedy followed
            // by that name.
            LanguageAPI.Add("ELITE_MODIFIER_SECRETSPEED", "Speedy {0}");
            LanguageAPI.Add("EQUIPMENT_AFFIXSECRETSPEED_NAME", "Beyond the Limits");
            LanguageAPI.Add("EQUIPMENT_AFFIXSECRETSPEED_PICKUP", "Become an aspect of speed.");
            SecretSpeedEquipment.descriptionToken = "EQUIPMENT_AFFIXSECRETSPEED_DESC";
            LanguageAPI.Add("EQUIPMENT_AFFIXSECRETSPEED_DESC", "Become an aspect of speed.");
        }

        // Two-part gradient: dark to the color, then the color to white, repeated over 8 rows.
        static Texture2D MakeRamp(Color color)
        {
            // 256 by 8 pixels, with clamped wrapping so samples past either end take the end
            // colours, and bilinear filtering for a smooth blend.
            var ramp = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.filterMode = FilterMode.Bilinear;
            for (var x = 0; x < 256; x++)
            {
                // Worked values: x=0 gives t=0 and 15% of the colour; x=127 gives t≈0.498, nearly
                // the full colour; x=255 gives pure white.
                var t = x / 255f;
                var c = t < 0.5f ? Color.Lerp(color * 0.15f, color, t * 2f) : Color.Lerp(color, Color.white, (t - 0.5f) * 2f);
                // Multiplying a Unity Color by a float also scales its alpha, so without this line
                // the dark end would be mostly transparent.
                c.a = 1f;
                for (var y = 0; y < 8; y++) ramp.SetPixel(x, y, c);
            }
            // Apply uploads the SetPixel writes; until it runs, the written pixels are not used
            // when the texture is drawn.
            ramp.Apply();
            return ramp;
        }
        #endregion

        #region Overloading Excavator
        /// <summary>
        /// Assigned in Excavator; the hooks compare against the equipment index and the def, and
        /// the controller applies and clears the buff.
        /// </summary>
        public static EquipmentDef IrradiatingLaser;
        public static BuffDef Irradiated;

        // Cut equipment: a laser that irradiates what it hits, the irradiated bodies pulse damage around them.
        public static void Excavator()
        {
            // The flags turn it into ordinary equipment that can drop in both run types and can be
            // picked by random triggers and by Enigma.
            IrradiatingLaser = Main.vanilla<EquipmentDef>("Junk_DLC1/IrradiatingLaser/IrradiatingLaser", "asset");
            IrradiatingLaser.canDrop = true;
            IrradiatingLaser.appearsInSinglePlayer = true;
            IrradiatingLaser.appearsInMultiPlayer = true;
            IrradiatingLaser.enigmaCompatible = true;
            IrradiatingLaser.canBeRandomlyTriggered = true;
            IrradiatingLaser.isLunar = false;
            IrradiatingLaser.isBoss = false;
            IrradiatingLaser.colorIndex = ColorCatalog.ColorIndex.Equipment;
            IrradiatingLaser.unlockableDef = null;
            // Negative config keeps the asset's cooldown; zero or more overrides it.
            if (IrradiatingLaserCooldown.Value >= 0f) IrradiatingLaser.cooldown = IrradiatingLaserCooldown.Value;
            if (!IrradiatingLaser.pickupIconSpriteReference.RuntimeKeyIsValid()) IrradiatingLaser.pickupIconSprite = Main.vanilla<Sprite>("Junk_DLC1/IrradiatingLaser/texIrradiatingLaserIcon", "png");
            if (!IrradiatingLaser.pickupModelReference.RuntimeKeyIsValid()) IrradiatingLaser.pickupModelPrefab = Main.vanilla<GameObject>("Junk_DLC1/IrradiatingLaser/PickupIrradiatingLaser", "prefab");

            ContentAddition.AddEquipmentDef(IrradiatingLaser);

            // The debuff is created here rather than loaded. It only marks the body; the damage
            // comes from IrradiatedController.
            Irradiated = ScriptableObject.CreateInstance<BuffDef>();
            Irradiated.name = "bdIrradiated";
            Irradiated.isDebuff = true;
            Irradiated.canStack = false;
            Irradiated.buffColor = new Color(0.55f, 1f, 0.3f);
            ContentAddition.AddBuffDef(Irradiated);
            // Borrows the poison icon once the game has loaded.
            RoR2Application.onLoad += () => Irradiated.iconSprite = RoR2Content.Buffs.Poisoned.iconSprite;

            // The Golem tracer draws the beam, the Croco disease impact marks each hit, and the
            // Croco leap explosion is used for every pulse.
            var tracer = Main.vanilla<GameObject>("Base/Golem/TracerGolem", "prefab");
            var hit = Main.vanilla<GameObject>("Base/Croco/CrocoDiseaseImpactEffect", "prefab");
            IrradiatedController.pulseEffect = Main.vanilla<GameObject>("Base/Croco/CrocoLeapExplosion", "prefab");

            On.RoR2.EquipmentSlot.UpdateTargets += (orig, self, index, anticipate) =>
            {
                // Anything other than anticipated targeting for this equipment, or a slot with a
                // remote-client override, goes to the original targeting logic.
                if (index != IrradiatingLaser.equipmentIndex || anticipate == false || self.remoteClientTargetOverride != null)
                {
                    orig(self, index, anticipate);
                    return;
                }

                // The first enemy that the slot's finder reports becomes the target; the indicator
                // is shown only while that target has a transform to mark.
                self.ConfigureTargetFinderForEnemies();
                self.currentTarget = new EquipmentSlot.UserTargetInfo(self.targetFinder.GetResults().FirstOrDefault());
                var hasTarget = self.currentTarget.transformToIndicateAt;
                // The lightning indicator prefab is assigned only when there is a target.
                if (hasTarget) self.targetIndicator.visualizerPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/LightningIndicator");
                self.targetIndicator.active = hasTarget;
                self.targetIndicator.targetTransform = hasTarget ? self.currentTarget.transformToIndicateAt : null;
            };

            On.RoR2.EquipmentSlot.PerformEquipmentAction += (orig, self, def) =>
            {
                // Other equipment passes straight through to orig.
                if (def != IrradiatingLaser) return orig(self, def);
                // Firing happens only on the server. Clients, disabled slots and slots without a
                // body return false, so the use is not counted.
                if (!NetworkServer.active || self.equipmentDisabled || !self.characterBody) return false;

                var body = self.characterBody;
                var ray = self.GetAimRay();
                var target = self.currentTarget.hurtBox;
                // Aims from the ray origin straight at the marked hurtbox when there is one;
                // otherwise it follows the aim ray.
                var aim = target ? (target.transform.position - ray.origin).normalized : ray.direction;
                var team = body.teamComponent.teamIndex;

                // Reaches up to 1000 m with a 1.5 m radius and halts at world geometry. Damage is
                // body damage times Laser Damage, so the default 0 deals none, and the proc
                // coefficient drops to 0 with it so the hit triggers no on-hit items.
                new BulletAttack
                {
                    owner = body.gameObject,
                    weapon = body.gameObject,
                    origin = ray.origin,
                    aimVector = aim,
                    maxDistance = 1000f,
                    radius = 1.5f,
                    smartCollision = true,
                    stopperMask = LayerIndex.world.mask,
                    damage = body.damage * IrradiatingLaserDamage.Value,
                    procCoefficient = IrradiatingLaserDamage.Value > 0f ? 1f : 0f,
                    isCrit = body.RollCrit(),
                    falloffModel = BulletAttack.FalloffModel.None,
                    damageColorIndex = DamageColorIndex.CritHeal,
                    tracerEffectPrefab = tracer,
                    hitEffectPrefab = hit,
                    hitCallback = (BulletAttack attack, ref BulletAttack.BulletHit info) =>
                    {
                        // With positive damage, the default callback deals the damage and decides
                        // whether the bullet stops. With no damage, only a layer test against
                        // stopperMask is kept, so the hit does no damage and the bullet still
                        // halts only on world geometry.
                        var result = IrradiatingLaserDamage.Value > 0f ? BulletAttack.defaultHitCallback(attack, ref info) : !info.collider || (((1 << info.collider.gameObject.layer) & (int)attack.stopperMask) == 0);
                        var health = info.hitHurtBox ? info.hitHurtBox.healthComponent : null;
                        // Only living bodies that friendly-fire rules let the shooter's team hit
                        // are irradiated. Each qualifying hit calls Apply, which restarts any
                        // irradiation already running.
                        if (health && health.alive && health.body && FriendlyFireManager.ShouldDirectHitProceed(health, team))
                            IrradiatedController.Apply(health.body, body);
                        return result;
                    }
                }.Fire();

                // Clearing the target makes the next targeting update choose again; returning true
                // counts the activation.
                self.InvalidateCurrentTarget();
                return true;
            };

            LanguageAPI.Add("EQUIPMENT_IRRADIATINGLASER_PICKUP", "Fire a laser that irradiates the target, causing damage to nearby enemies.");
            IrradiatingLaser.descriptionToken = "EQUIPMENT_IRRADIATINGLASER_DESC";
            // At the default values the text reads 8 seconds, 3x100% damage, every 2.67 seconds or
            // so, because the interval is the duration divided by at least one pulse.
            LanguageAPI.Add("EQUIPMENT_IRRADIATINGLASER_DESC", $"Fire a laser that irradiates targets for <style=cIsUtility>{IrradiateDuration.Value}</style> seconds, causing <style=cIsDamage>{IrradiatePulses.Value}x{IrradiatePulseDamage.Value * 100f}%</style> damage to nearby enemies every <style=cIsDamage>{IrradiateDuration.Value / Mathf.Max(1, IrradiatePulses.Value)}</style> seconds.");
            IrradiatingLaser.loreToken = "EQUIPMENT_IRRADIATINGLASER_LORE";
            LanguageAPI.Add(IrradiatingLaser.loreToken, "BREAKING:\nThe Diadan's \"Planet Stripper 380X\" Mining Device has been recalled due to optical cancer reported by Diadan customers.\n\nDiadan Corporation had allegedly hid lethal amounts of an unknown radioactive substance in their Planet Stripper 380X mining implement. Researchers are still determining the substance, but it's already been revealed that the device emitted radiation stronger than five Chernobyl disasters combined when used for over thirty seconds.\n\nThe Mercurian government has suggested to stay away from products containing metal due to severe radioactive over-saturation.");
        }

        // Server-side pulses around an irradiated body, spread evenly over the duration; applying again starts over.
        public class IrradiatedController : MonoBehaviour
        {
            /// <summary>
            /// Shared by every controller; set in Excavator, and Pulse skips the effect while it is
            /// null.
            /// </summary>
            public static GameObject pulseEffect;

            /// <summary>
            /// body is the irradiated victim. attacker is the shooter's GameObject, looked up again
            /// on each pulse, so a missing shooter body skips that pulse's damage while the
            /// countdown goes on.
            /// </summary>
            public CharacterBody body;
            public GameObject attacker;
            /// <summary>
            /// timer counts seconds since the last pulse; pulsesLeft counts down, and at zero the
            /// controller stops.
            /// </summary>
            public float timer;
            public int pulsesLeft;

            /// <summary>
            /// Each body has at most one controller, reused and reset, so a second hit restarts the
            /// full count rather than adding pulses. Example at the defaults: hits at 0 s and 5 s
            /// give a pulse near 2.67 s, then pulses near 7.67, 10.33 and 13 s.
            /// </summary>
            public static void Apply(CharacterBody victim, CharacterBody attacker)
            {
                var controller = victim.GetComponent<IrradiatedController>();
                if (!controller) controller = victim.gameObject.AddComponent<IrradiatedController>();
                controller.body = victim;
                controller.attacker = attacker.gameObject;
                controller.timer = 0f;
                controller.pulsesLeft = Mathf.Max(1, IrradiatePulses.Value);
                controller.enabled = true;
                // Clearing before adding means the debuff always restarts at the full duration.
                victim.ClearTimedBuffs(Irradiated);
                victim.AddTimedBuff(Irradiated, IrradiateDuration.Value);
            }

            /// <summary>
            /// Works only on the server. A missing or dead body ends the irradiation at once and
            /// clears the debuff.
            /// </summary>
            public void FixedUpdate()
            {
                if (!NetworkServer.active || !body || !body.healthComponent.alive)
                {
                    Stop();
                    return;
                }

                timer += Time.fixedDeltaTime;
                // At the defaults the interval is 8/3 ≈ 2.67 s, so pulses land near 2.67, 5.33 and
                // 8 s. The timer restarts from 0 after each pulse, so any overshoot within a fixed
                // step is not carried into the next interval.
                if (timer < IrradiateDuration.Value / Mathf.Max(1, IrradiatePulses.Value)) return;
                timer = 0f;
                Pulse();
                // The count drops after the pulse, so a starting value of 3 gives exactly three
                // pulses.
                if (--pulsesLeft <= 0) Stop();
            }

            /// <summary>
            /// The blast is centred on the victim and hits the attacker's enemies, which includes
            /// the irradiated body itself; NeverHitSelf excludes only the attacker. Damage uses the
            /// attacker's current damage stat, and crit is rolled fresh for each pulse.
            /// </summary>
            void Pulse()
            {
                var attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
                if (!attackerBody) return;

                var radius = IrradiatePulseRadius.Value;
                new BlastAttack
                {
                    attacker = attacker,
                    inflictor = attacker,
                    teamIndex = attackerBody.teamComponent.teamIndex,
                    position = body.corePosition,
                    radius = radius,
                    baseDamage = attackerBody.damage * IrradiatePulseDamage.Value,
                    baseForce = 0f,
                    procCoefficient = 1f,
                    crit = attackerBody.RollCrit(),
                    falloffModel = BlastAttack.FalloffModel.None,
                    damageColorIndex = DamageColorIndex.CritHeal,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();

                // The effect is scaled by the radius so the visual matches the blast, and the
                // final true sends it to clients.
                if (pulseEffect) EffectManager.SpawnEffect(pulseEffect, new EffectData { origin = body.corePosition, scale = radius }, true);
            }

            /// <summary>
            /// Disabling rather than destroying keeps the component on the body, so the next Apply
            /// can reuse it and enable it again.
            /// </summary>
            void Stop()
            {
                if (body) body.ClearTimedBuffs(Irradiated);
                enabled = false;
            }
        }
        #endregion

        #region Lunar Wings
        /// <summary>
        /// Assigned in Terafirmae and read by both stat hooks below.
        /// </summary>
        public static ItemDef LunarWings;

        // Cut lunar item, "Blessings of Terafirmae". Per stack: all damage and max health, the jump height is applied
        // once regardless of stacks, and optionally the extra jumps die if any stack is held. Stat modifiers go through
        // item stat hooks (count 0 is a no-op), the jump changes wait for recalculation to finish because the game
        // resets them there.
        public static void Terafirmae()
        {
            // The tier def and the deprecated tier are both set to lunar, and hidden false lets
            // the item show in the inventory.
            LunarWings = Main.vanilla<ItemDef>("Junk_DLC1/LunarWings/LunarWings", "asset");
            LunarWings._itemTierDef = Main.vanilla<ItemTierDef>("Base/Common/LunarTierDef", "asset");
            LunarWings.deprecatedTier = ItemTier.Lunar;
            LunarWings.hidden = false;
            LunarWings.canRemove = true;
            LunarWings.unlockableDef = null;
            if (!LunarWings.pickupIconSpriteReference.RuntimeKeyIsValid()) LunarWings.pickupIconSprite = Main.vanilla<Sprite>("Junk_DLC1/LunarWings/texLunarWingsIcon", "png");
            if (!LunarWings.pickupModelReference.RuntimeKeyIsValid()) LunarWings.pickupModelPrefab = Main.vanilla<GameObject>("Junk_DLC1/LunarWings/PickupLunarWings", "prefab");

            ContentAddition.AddItemDef(LunarWings);

            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                // A body with no inventory counts as 0. Example: 2 stacks at the defaults add 0.5
                // to both the damage and the health multipliers, that is +50% each.
                var count = body.inventory ? body.inventory.GetItemCountEffective(LunarWings) : 0;
                if (count <= 0) return;
                args.damageMultAdd += LunarWingsDamage.Value * count;
                args.healthMultAdd += LunarWingsHealth.Value * count;
            };

            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                orig(self);
                if (!self.inventory || self.inventory.GetItemCountEffective(LunarWings) <= 0) return;
                // Applied once after orig, whatever the count: 0.5 halves jump power with one
                // stack or with five.
                self.jumpPower *= LunarWingsJumpPower.Value;
                // Min never raises the count, so a body that already has no jumps keeps none.
                if (LunarWingsNoExtraJumps.Value) self.maxJumpCount = Mathf.Min(self.maxJumpCount, 1);
            };

            LanguageAPI.Add("ITEM_LUNARWINGS_NAME", "Blessings of Terafirmae");
            // List pieces state the cost alone, the header supplies the positive half.
            var penalties = new List<string>();
            if (LunarWingsNoExtraJumps.Value) penalties.Add("<style=cIsHealth>lose all extra jumps</style>");
            if (LunarWingsJumpPower.Value != 1f) penalties.Add($"<style=cIsHealth>{(LunarWingsJumpPower.Value < 1f ? "-" : "+")}{Mathf.Abs(1f - LunarWingsJumpPower.Value) * 100f}% jump height</style>");
            // With an empty list there is no suffix, and the description ends right after the
            // health clause.
            var penalty = penalties.Count > 0 ? " ...BUT " + string.Join(" and ", penalties) : "";
            // The pickup text gets the warning only when at least one penalty applies.
            LanguageAPI.Add("ITEM_LUNARWINGS_PICKUP", "Gain damage and health..." + (penalties.Count > 0 ? " <style=cDeath>BUT you can no longer reach the skies.</style>" : ""));
            LunarWings.descriptionToken = "ITEM_LUNARWINGS_DESC";
            LanguageAPI.Add("ITEM_LUNARWINGS_DESC", $"Increase <style=cIsDamage>damage</style> by <style=cIsDamage>{LunarWingsDamage.Value * 100f}%</style> <style=cStack>(+{LunarWingsDamage.Value * 100f}% per stack)</style> and <style=cIsHealing>maximum health</style> by <style=cIsHealing>{LunarWingsHealth.Value * 100f}%</style> <style=cStack>(+{LunarWingsHealth.Value * 100f}% per stack)</style>{penalty}.");
            LunarWings.loreToken = "ITEM_LUNARWINGS_LORE";
            LanguageAPI.Add(LunarWings.loreToken, "\"Brother. Why do you value these creatures so much? What have they ever done for you?\"\n\n\"It's not about their loyalty, Mithrix, I simply care for the weak an-\"\n\n\"I can tell you're making excuses, brother. Is it that you care for the soul in their bodies?\"\n\n\"...\"\n\n\"Answer me.\"\n\n\"Yes, brother, I enjoy the soul they radiate.\"\n\n\"These <i>vermin</i> aren't loyal to you. They never have been, they never will be.\"\n\n\"The Lemurians revere me as their God!-\"\n\n\"For every faithful <i>cretin</i> you have, there's twenty others that would gouge your throat out given the chance. Soul gives them agency they were <b><i>not</i></b> meant to have. They know not how to grapple with their awareness. Tell me brother, what do the vultures do with their wings?\"\n\n\"... They...\"\n\n\"Exactly, brother. You don't know.\"\n\n\"They harvest their crop twice a season. I have yet to see one actually take flight.\"\n\n\"How do you know that they don't fly behind your back. How do you know that they're incapable of flight. One day those wretches will turn on you, and you'll be sorry.\"");
        }
        #endregion

        #region Bottled Wisps
        /// <summary>
        /// Assigned in BottledWisps and compared against the def in PerformBottledWisps.
        /// </summary>
        public static EquipmentDef OrbOnUse;

        // Cut equipment, OrbOnUse: releases homing wisps at nearby enemies.
        public static void BottledWisps()
        {
            // Flags and cooldown follow the same rules as the excavator: the equipment can drop,
            // can be picked by random triggers and Enigma, and a negative cooldown keeps the
            // asset's value.
            OrbOnUse = Main.vanilla<EquipmentDef>("Junk_DLC1/OrbOnUse/OrbOnUse", "asset");
            OrbOnUse.canDrop = true;
            OrbOnUse.appearsInSinglePlayer = true;
            OrbOnUse.appearsInMultiPlayer = true;
            OrbOnUse.enigmaCompatible = true;
            OrbOnUse.canBeRandomlyTriggered = true;
            OrbOnUse.isLunar = false;
            OrbOnUse.isBoss = false;
            OrbOnUse.colorIndex = ColorCatalog.ColorIndex.Equipment;
            OrbOnUse.unlockableDef = null;
            if (OrbOnUseCooldown.Value >= 0f) OrbOnUse.cooldown = OrbOnUseCooldown.Value;
            if (!OrbOnUse.pickupIconSpriteReference.RuntimeKeyIsValid()) OrbOnUse.pickupIconSprite = Main.vanilla<Sprite>("Junk_DLC1/OrbOnUse/texOrbOnUseIcon", "png");
            if (!OrbOnUse.pickupModelReference.RuntimeKeyIsValid()) OrbOnUse.pickupModelPrefab = Main.vanilla<GameObject>("Junk_DLC1/OrbOnUse/PickupOrbOnUse", "prefab");

            ContentAddition.AddEquipmentDef(OrbOnUse);

            // The named handler passes every other equipment to orig, so it can share
            // PerformEquipmentAction with the excavator hook.
            On.RoR2.EquipmentSlot.PerformEquipmentAction += PerformBottledWisps;

            LanguageAPI.Add("EQUIPMENT_ORBONUSE_NAME", "Bottled Wisps");
            LanguageAPI.Add("EQUIPMENT_ORBONUSE_PICKUP", "Release homing wisps at nearby enemies.");
            OrbOnUse.descriptionToken = "EQUIPMENT_ORBONUSE_DESC";
            LanguageAPI.Add("EQUIPMENT_ORBONUSE_DESC", $"Release <style=cIsDamage>{OrbOnUseCount.Value}</style> homing wisps that seek out enemies within <style=cIsUtility>{OrbOnUseRange.Value}m</style>, each dealing <style=cIsDamage>{OrbOnUseDamage.Value * 100f}% damage</style>.");
        }

        // Releases the wisps at the enemies nearest to the user, split between them in turn.
        static bool PerformBottledWisps(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef def)
        {
            // Like the laser, it fires only on the server and returns false for disabled slots or
            // slots without a body.
            if (def != OrbOnUse) return orig(self, def);
            if (!NetworkServer.active || self.equipmentDisabled || !self.characterBody) return false;

            var body = self.characterBody;
            // The search looks for members of the user's enemy teams within Range of its core
            // position and sorts them nearest first.
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                searchOrigin = body.corePosition,
                maxDistanceFilter = OrbOnUseRange.Value,
                sortMode = BullseyeSearch.SortMode.Distance
            };
            // RefreshCandidates gathers the candidates that GetResults then filters and sorts, so
            // it must run first.
            search.RefreshCandidates();
            var targets = search.GetResults().ToList();
            // With no enemy in range nothing is released, which counts as not used.
            if (targets.Count == 0) return false;

            // With 6 wisps and 2 enemies each gets 3; with 6 wisps and 10 enemies the 6 nearest get
            // one each.
            for (var i = 0; i < OrbOnUseCount.Value; i++)
            {
                // Each orb starts at the user's core, deals body damage times Orb Damage, and
                // rolls its own crit. A count of 0 or less skips the loop, yet the method still
                // returns true.
                OrbManager.instance.AddOrb(new DevilOrb
                {
                    origin = body.corePosition,
                    target = targets[i % targets.Count],
                    attacker = body.gameObject,
                    teamIndex = body.teamComponent.teamIndex,
                    damageValue = body.damage * OrbOnUseDamage.Value,
                    isCrit = body.RollCrit(),
                    procCoefficient = 1f,
                    effectType = DevilOrb.EffectType.Wisp
                });
            }
            // Returning true tells the slot that the equipment was used.
            return true;
        }
        #endregion
    }
}
