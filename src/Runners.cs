/*
 * Adds rare "runner" monsters that appear during a stage, run for a set time and then vanish, and
 * drop items only if killed first. At startup each kind is built from config, registered, and its
 * body prefab is patched with a Runner component. When a stage begins on the server, one seeded
 * roll per kind queues spawns on a RunnerSpawner added to the stage. Each Runner counts toward its
 * escape, feeds a countdown into the objective panel, and pays out its drops through the death
 * hook. All of them read the shared static `kinds` list by index.
 */
using BepInEx.Configuration;
using EntityStates.LynxAvoider;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace RecoveredAndReformed
{
	public class Runners
	{
		public static ConfigEntry<bool> EnableWakeCart, Announce, CCImmune;
		public static ConfigEntry<float> MinSpawnDelay, MaxSpawnDelay, MinSpawnDistance, MaxSpawnDistance, WakeCartMoveSpeed;
		public static GameObject escapeEffect;
		/// <summary>
		/// Default for every kind's "Stage List" setting; names are matched against the scene's
		/// cachedName.
		/// </summary>
		public const string LynxStages = "fungal, mire, sanctum, foggyswamp, wispgraveyard, ancientloft, lakes, lakesnight, habitat, habitatfall";
		/// <summary>
		/// Runner.kind and each spawn queue entry store an index into this list, so entries are
		/// only appended, during Init.
		/// </summary>
		public static List<Kind> kinds = [];

		/// <summary>
		/// Config, text tokens and spawn cards for one runner type, filled by AddKind and then
		/// Register.
		/// </summary>
		public class Kind
		{
			public string token;
			public ExpansionDef expansion;
			public List<CharacterSpawnCard> cards = [];
			/// <summary>
			/// Maps scene name to the stageClearCount that must be reached before it can spawn
			/// there: 0 normally, 5 for entries marked "-loop".
			/// </summary>
			public Dictionary<string, int> stages = [];
			public PickupDropTable dropTable;
			public UnlockableDef log;
			public ConfigEntry<float> chance, escapeTime, health;
			public ConfigEntry<int> drops;
		}
		/// <summary>
		/// Binds shared settings, builds the enabled kinds, then installs the stage, objective and
		/// death hooks.
		/// </summary>
		public static void Init(ConfigFile Config)
		{
			EnableWakeCart = Config.Bind("Recovered Content", "Enable Wake Cart", true, "Cut cart that drives away from you. Destroy it before it escapes for an item.");
			MinSpawnDelay = Config.Bind("Runners", "Minimum Spawn Delay", 20f, "Seconds after the stage starts.");
			MaxSpawnDelay = Config.Bind("Runners", "Maximum Spawn Delay", 90f, "Seconds after the stage starts.");
			MinSpawnDistance = Config.Bind("Runners", "Minimum Spawn Distance", 30f, "Meters from a random player.");
			MaxSpawnDistance = Config.Bind("Runners", "Maximum Spawn Distance", 60f, "Meters from a random player.");
			Announce = Config.Bind("Runners", "Announce In Chat", true, "Say in chat when one appears or escapes.");
			CCImmune = Config.Bind("Runners", "Crowd Control Immune", true, "Can't be stunned, shocked, frozen, rooted, knocked back or pulled.");
			if (EnableWakeCart.Value) Recovered.Safe(() => WakeCart(Config), "Wake Cart");

			// Wake Cart is the only kind added here, so with it disabled there is nothing to spawn
			// and no hooks are installed.
			if (kinds.Count == 0) return;

			ContentAddition.AddEntityState<RetreatFromSurvivorState>(out _);
			escapeEffect = Main.vanilla<GameObject>("Base/Common/VFX/TeleportOutBoom", "prefab");

			Stage.onServerStageBegin += OnServerStageBegin;
			ObjectivePanelController.collectObjectiveSources += CollectObjectives;
			GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
		}
		/// <summary>
		/// Binds a kind's per-section settings, parses its stage list, appends it to `kinds`, and
		/// registers its chat, objective and monster log text.
		/// </summary>
		static Kind AddKind(ConfigFile Config, string section, string token, string name, float chance, float escapeTime, int drops, float health, string dropTable)
		{
			Kind result = new()
			{
				token = token,
				dropTable = Main.vanilla<PickupDropTable>(dropTable, "asset"),
				chance = Config.Bind(section, "Chance Per Stage", chance, "0.2 = 20%."),
				escapeTime = Config.Bind(section, "Escape Time", escapeTime, "Seconds before it escapes."),
				drops = Config.Bind(section, "Item Drops", drops, "Items dropped on death."),
				health = Config.Bind(section, "Health Multiplier", health, "Multiplies base and per level health, so it survives long enough to chase."),
			};

			string stages = Config.Bind(section, "Stage List", LynxStages, "What stages it can show up on. Add a '- loop' after the stagename to make it only spawn after looping. List of stage names can be found at https://github.com/risk-of-thunder/R2Wiki/wiki/Mod-Creation_Developer-Reference_Scene-Names").Value;
			// All whitespace is stripped first, so "lakes - loop" becomes "lakes-loop" and splits
			// into "lakes" and "loop".
			foreach (string stage in new string([.. stages.Where(c => !char.IsWhiteSpace(c))]).Split(','))
			{
				string[] part = stage.Split('-');
				// Empty entries such as a trailing comma are skipped, and a repeated stage name
				// keeps its last setting.
				if (part[0].Length > 0) result.stages[part[0]] = part.Length > 1 ? 5 : 0;
			}
			kinds.Add(result);

			LanguageAPI.Add(token + "_NAME", name);
			LanguageAPI.Add(token + "_SPAWN", $"<style=cIsUtility>A {name} has appeared... catch it before it escapes!</style>");
			LanguageAPI.Add(token + "_ESCAPE", $"<style=cIsUtility>The {name} escaped.</style>");
			// The doubled braces leave a literal {0} that RunnerObjective later fills with the
			// seconds left.
			LanguageAPI.Add(token + "_OBJECTIVE", $"Defeat the <style=cIsUtility>{name}</style> ({{0}}s)");

			result.log = ScriptableObject.CreateInstance<UnlockableDef>();
			result.log.cachedName = "Logs." + token + ".0";
			result.log.nameToken = "UNLOCKABLE_LOG_" + token;
			ContentAddition.AddUnlockableDef(result.log);
			LanguageAPI.Add(result.log.nameToken, "Monster Log: " + name);
			return result;
		}
		/// <summary>
		/// Attached to the runner body prefab. It times the escape and registers itself in
		/// `instances` while enabled, which is how the objective hook finds live runners.
		/// </summary>
		public class Runner : MonoBehaviour
		{
			public static List<Runner> instances = [];
			public int kind = -1;
			public bool escaped;
			public CharacterBody body;
			float age;
			public bool valid => kind >= 0 && kind < kinds.Count;
			/// <summary>
			/// Rounds up and never goes below zero, e.g. escapeTime 20 and age 12.3 gives 8.
			/// </summary>
			public int secondsLeft => valid ? Mathf.Max(0, Mathf.CeilToInt(kinds[kind].escapeTime.Value - age)) : 0;
			public void Awake() => body = GetComponent<CharacterBody>();
			public void OnEnable() => instances.Add(this);
			public void OnDisable() => instances.Remove(this);
			public void FixedUpdate()
			{
				if (escaped || !valid) return;
				age += Time.fixedDeltaTime;
				// Age advances on clients too so the countdown stays in step, but root clearing
				// and escape happen only on the server.
				if (!NetworkServer.active) return;
				if (CCImmune.Value) ClearRoots();
				if (age >= kinds[kind].escapeTime.Value) Escape();
			}
			static BuffDef[] roots;
			/// <summary>
			/// Strips every stack of the listed root-type buffs each physics tick. The list is
			/// built once and drops buffs that resolve to null.
			/// </summary>
			void ClearRoots()
			{
				CharacterBody body = GetComponent<CharacterBody>();
				if (!body) return;
				roots ??= [.. new[] { RoR2Content.Buffs.Entangle, RoR2Content.Buffs.Nullified, RoR2Content.Buffs.LunarSecondaryRoot, DLC3Content.Buffs.VultureRoot, DLC3Content.Buffs.Jailed }.Where(x => x)];
				foreach (BuffDef b in roots)
				{
					if (!body.HasBuff(b)) continue;
					// Timed stacks are cleared first, then any remaining stacks are removed one by
					// one until the buff is gone.
					body.ClearTimedBuffs(b);
					while (body.HasBuff(b)) body.RemoveBuff(b);
				}
			}
			/// <summary>
			/// A dead body is left alone, so a runner killed on its final tick is not also
			/// announced as escaped.
			/// </summary>
			void Escape()
			{
				CharacterBody body = GetComponent<CharacterBody>();
				if (!body || !body.healthComponent.alive) return;

				// Set before the destroy so FixedUpdate, the death hook and the objective list all
				// ignore this runner from now on.
				escaped = true;
				if (escapeEffect) EffectManager.SpawnEffect(escapeEffect, new EffectData { origin = body.corePosition, scale = body.radius }, true);
				Broadcast(kinds[kind].token + "_ESCAPE");

				CharacterMaster master = body.master;
				NetworkServer.Destroy(body.gameObject);
				if (master) NetworkServer.Destroy(master.gameObject);
			}
		}
		/// <summary>
		/// Patches the body prefab once at load: name token, scaled health, optional stun immunity,
		/// a Runner tagged with the kind's index, and log unlock on death. It then registers body
		/// and master and builds a spawn card if none is given.
		/// </summary>
		static CharacterSpawnCard Register(Kind kind, GameObject master, GameObject body, CharacterSpawnCard card)
		{
			CharacterBody bp = body.GetComponent<CharacterBody>();
			bp.baseNameToken = kind.token + "_NAME";
			bp.subtitleNameToken = "";
			bp.baseMaxHealth *= kind.health.Value;
			bp.levelMaxHealth *= kind.health.Value;
			if (CCImmune.Value)
			{
				if (body.GetComponent<SetStateOnHurt>() is SetStateOnHurt sooh) sooh.canBeFrozen = sooh.canBeStunned = sooh.canBeHitStunned = false;
				bp.bodyFlags |= (CharacterBody.BodyFlags)0x10000;
			}

			// The index must match the kind's position in `kinds`, so AddKind has to have added it
			// first.
			body.AddComponent<Runner>().kind = kinds.IndexOf(kind);

			DeathRewards dr = body.GetComponent<DeathRewards>();
			if (!dr) dr = body.AddComponent<DeathRewards>();
			dr.logUnlockableDef = kind.log;

			master.GetComponent<CharacterMaster>().bodyPrefab = body;
			ContentAddition.AddBody(body);
			ContentAddition.AddMaster(master);

			ExpansionRequirementComponent erc = body.GetComponent<ExpansionRequirementComponent>();
			if (!erc) erc = master.GetComponent<ExpansionRequirementComponent>();
			// The expansion is read from the body first and falls back to the master. Spawns are
			// later skipped when that expansion is off in the run.
			if (erc && erc.requiredExpansion) kind.expansion = erc.requiredExpansion;

			if (!card)
			{
				card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
				// E.g. "CartBody" gives "cscCart".
				card.name = "csc" + body.name.Replace("Body", "");
				card.hullSize = bp.hullClassification;
				card.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
				card.requiredFlags = RoR2.Navigation.NodeFlags.None;
				card.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
				card.sendOverNetwork = true;
			}
			// Spawn cards point at the master, which then spawns the patched body through
			// bodyPrefab.
			card.prefab = master;

			kind.cards.Add(card);
			return card;
		}
		/// <summary>
		/// Server-side queue of (kind index, seconds left) for one stage; removes itself once
		/// everything has spawned.
		/// </summary>
		public class RunnerSpawner : MonoBehaviour
		{
			public Xoroshiro128Plus rng;
			public List<(int, float)> queue = [];
			public void FixedUpdate()
			{
				if (!NetworkServer.active) return;

				// Walks backwards so RemoveAt doesn't skip the next entry. An entry whose delay
				// has run out but whose spawn fails waits 5 more seconds and tries again.
				for (int i = queue.Count - 1; i >= 0; i--)
				{
					(int kind, float delay) = queue[i];
					delay -= Time.fixedDeltaTime;
					if (delay > 0)
						queue[i] = (kind, delay);
					else if (TrySpawn(kinds[kind]))
						queue.RemoveAt(i);
					else queue[i] = (kind, 5);
				}
				if (queue.Count == 0) Destroy(this);
			}
			/// <summary>
			/// Returns true to drop the entry, which also happens when there is no DirectorCore.
			/// False keeps it for a retry, e.g. when no player is alive.
			/// </summary>
			bool TrySpawn(Kind kind)
			{
				if (!DirectorCore.instance) return true;

				List<CharacterBody> bodies = [.. PlayerCharacterMasterController.instances.Where(x => x.master && x.master.GetBody() && x.master.GetBody().healthComponent.alive).Select(x => x.master.GetBody())];
				if (bodies.Count == 0) return false;

				CharacterBody target = bodies[rng.RangeInt(0, bodies.Count)];
				// Places the runner near a random living player. The max distance is raised to the
				// min if set lower, e.g. min 30 and max 20 gives 30 to 30.
				DirectorSpawnRequest request = new(kind.cards[rng.RangeInt(0, kind.cards.Count)], new() { placementMode = DirectorPlacementRule.PlacementMode.Approximate, minDistance = MinSpawnDistance.Value, maxDistance = Mathf.Max(MinSpawnDistance.Value, MaxSpawnDistance.Value), spawnOnTarget = target.transform }, rng) { teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
				if (!DirectorCore.instance.TrySpawnObject(request)) return false;
				Broadcast(kind.token + "_SPAWN");
				return true;
			}
		}
		/// <summary>
		/// Builds the Wake Cart kind from the game's cart prefabs and adjusts the body so it can
		/// run away and be killed.
		/// </summary>
		public static void WakeCart(ConfigFile Config)
		{
			WakeCartMoveSpeed = Config.Bind("Wake Cart", "Movement Speed", 18f, "The cut asset has 4, which is too slow to ever get away.");
			Kind kind = AddKind(Config, "Wake Cart", "CART_BODY", "Wake Cart", 0.1f, 20f, 1, 4f, "Base/Chest2/dtChest2");
			GameObject body = Main.vanilla<GameObject>("Junk_DLC4/Cart/CartBody", "prefab");
			GameObject master = Main.vanilla<GameObject>("Junk_DLC4/Cart/CartMaster", "prefab");

			CharacterBody bp = body.GetComponent<CharacterBody>();
			bp.baseMoveSpeed = WakeCartMoveSpeed.Value;
			bp.baseJumpCount = 1;
			bp.bodyFlags &= ~(CharacterBody.BodyFlags)0x10000000;
			if (!bp.portraitIcon) bp.portraitIcon = Main.vanilla<Texture2D>("Junk_DLC4/Cart/texWakeCartBodyIcon", "png");

			EntityStateMachine bodyStateMachine = null;
			foreach (EntityStateMachine esm in body.GetComponents<EntityStateMachine>())
			{
				if (esm.customName == "Body") bodyStateMachine = esm;
				// A machine with no initial state starts in its main state, or in
				// GenericCharacterMain if that is also missing.
				if (esm.initialStateType.stateType == null) esm.initialStateType = esm.mainStateType.stateType != null ? esm.mainStateType : new(typeof(EntityStates.GenericCharacterMain));
			}
			// Deaths go through the machine named "Body" only when the prefab lacks a death
			// behavior of its own.
			if (bodyStateMachine && !body.GetComponent<CharacterDeathBehavior>())
			{
				CharacterDeathBehavior cdb = body.AddComponent<CharacterDeathBehavior>();
				cdb.deathStateMachine = bodyStateMachine;
				cdb.deathState = new(typeof(EntityStates.GenericCharacterDeath));
				cdb.idleStateMachine = [];
			}

			HurtBoxGroup group = body.GetComponentInChildren<HurtBoxGroup>();
			HurtBox mainHurtBox = group ? group.mainHurtBox : null;
			if (mainHurtBox)
			{
				mainHurtBox.isBullseye = true;
				BoxCollider box = mainHurtBox.GetComponent<BoxCollider>();
				GameObject weakPoint = new("WeakPointHurtBox") { layer = mainHurtBox.gameObject.layer };
				weakPoint.transform.SetParent(mainHurtBox.transform, false);
				// Places the sphere at the box centre moved back by half its depth along local z,
				// or at the hurtbox origin when there is no box collider.
				weakPoint.transform.localPosition = box ? box.center - new Vector3(0, 0, box.size.z * 0.5f) : Vector3.zero;
				SphereCollider sphere = weakPoint.AddComponent<SphereCollider>();
				sphere.isTrigger = true;
				sphere.radius = 0.7f;
				HurtBox weakPointHurtBox = weakPoint.AddComponent<HurtBox>();
				weakPointHurtBox.healthComponent = body.GetComponent<HealthComponent>();
				weakPointHurtBox.hurtBoxGroup = group;
				weakPointHurtBox.isSniperTarget = true;
				// Appended last, so its index is the old array length. bullseyeCount is then
				// recounted to include the main hurtbox now flagged as bullseye.
				weakPointHurtBox.indexInGroup = (short)group.hurtBoxes.Length;
				group.hurtBoxes = [.. group.hurtBoxes.Append(weakPointHurtBox)];
				group.bullseyeCount = group.hurtBoxes.Count(x => x && x.isBullseye);
			}

			if (!body.GetComponent<LynxController>())
			{
				LynxController lyc = body.AddComponent<LynxController>();
				// Sets UpdateTimer through reflection when the field exists. If it doesn't, the
				// null-conditional makes this a no-op.
				typeof(LynxController).GetField("UpdateTimer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.SetValue(lyc, 10f);
			}

			Register(kind, master, body, null);
		}
		/// <summary>
		/// Rolls each kind once per stage and queues a delayed spawn for those that pass.
		/// </summary>
		static void OnServerStageBegin(Stage stage)
		{
			if (!Run.instance || !stage.sceneDef) return;
			// The seed comes from the run seed and the stage number, so a given run and stage
			// always produce the same rolls and delays.
			Xoroshiro128Plus rng = new(Run.instance.seed ^ (ulong)(Run.instance.stageClearCount + 1) * 0x9E3779B97F4A7C15ul);
			RunnerSpawner spawner = null;

			for (int i = 0; i < kinds.Count; i++)
			{
				Kind kind = kinds[i];
				// Drawn before any filter, so a kind skipped for cards, expansion or stage still
				// uses up one value. E.g. chance 0.1 passes on 0.07 and fails on 0.1.
				float roll = rng.nextNormalizedFloat;
				if (kind.cards.Count == 0 || roll >= kind.chance.Value) continue;
				if (kind.expansion && !Run.instance.IsExpansionEnabled(kind.expansion)) continue;
				if (!kind.stages.TryGetValue(stage.sceneDef.cachedName, out int required) || Run.instance.stageClearCount < required) continue;

				spawner ??= stage.gameObject.AddComponent<RunnerSpawner>();
				spawner.rng = rng;
				// The delay is drawn from the shared generator, with the max raised to the min if
				// set lower, e.g. 20 to 90 seconds by default.
				spawner.queue.Add((i, rng.RangeFloat(MinSpawnDelay.Value, Mathf.Max(MinSpawnDelay.Value, MaxSpawnDelay.Value))));
			}
		}
		/// <summary>
		/// Drops a kind's items where a runner dies. Escaped runners are removed without dying and
		/// are also excluded by the flag.
		/// </summary>
		static void OnCharacterDeath(DamageReport report)
		{
			if (!NetworkServer.active || !report.victimBody) return;
			Runner runner = report.victimBody.GetComponent<Runner>();
			if (!runner || runner.escaped || runner.kind < 0 || runner.kind >= kinds.Count) return;
			Kind kind = kinds[runner.kind];

			int count = kind.drops.Value;
			if (count <= 0 || !kind.dropTable) return;
			// A new generator seeded from the run's treasure generator keeps the drops separate
			// from the stage's spawn rolls.
			Xoroshiro128Plus rng = new(Run.instance.treasureRng.nextUlong);
			Vector3 origin = report.victimBody.corePosition;
			for (int i = 0; i < count; i++)
			{
				UniquePickup pickup = kind.dropTable.GeneratePickup(rng);
				if (!pickup.isValid) continue;
				// Spreads drops evenly around the vertical axis, e.g. 3 drops at 0, 120 and 240
				// degrees, each thrown up 20 and out 5. A single drop goes straight up.
				Vector3 velocity = Quaternion.AngleAxis((360f / count) * i, Vector3.up) * (Vector3.up * 20f + (count > 1 ? Vector3.forward * 5 : Vector3.zero));
				PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = origin, rotation = Quaternion.identity }, origin, velocity);
			}
		}
		/// <summary>
		/// Chat announcements are gated by the Announce setting.
		/// </summary>
		static void Broadcast(string token)
		{
			if (Announce.Value) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token });
		}
		/// <summary>
		/// Adds one objective per live, unescaped runner for every master the panel asks about.
		/// </summary>
		static void CollectObjectives(CharacterMaster master, List<ObjectivePanelController.ObjectiveSourceDescriptor> output)
		{
			foreach (Runner runner in Runner.instances)
			{
				if (!runner.valid || runner.escaped || !runner.body || !runner.body.healthComponent.alive) continue;
				output.Add(new() { source = runner, master = master, objectiveType = typeof(RunnerObjective) });
			}
		}
		public class RunnerObjective : ObjectivePanelController.ObjectiveTracker
		{
			Runner runner => sourceDescriptor.source as Runner;
			int shownSeconds = -1;
			/// <summary>
			/// Fills the kind's objective text with the seconds left and remembers the number
			/// shown. An invalid runner gives an empty string.
			/// </summary>
			public override string GenerateString()
			{
				Runner runner = this.runner;
				if (!runner || !runner.valid) return "";
				shownSeconds = runner.secondsLeft;
				return string.Format(Language.GetString(kinds[runner.kind].token + "_OBJECTIVE"), shownSeconds);
			}
			/// <summary>
			/// Refreshes the text only when the rounded-up countdown changes, i.e. about once per
			/// second.
			/// </summary>
			public override bool IsDirty() => runner && runner.secondsLeft != shownSeconds;
		}
	}
}
