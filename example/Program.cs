// The host: plays the mod loader and the game for one short session and prints what happens.
// dotnet run --project example -- [CONFIGDIR] [SEED]
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using LookingGlass;
using LookingGlass.ItemStatsNameSpace;
using RecoveredAndReformed;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

// Plays one session end to end: it loads the game's content, loads the two plug-ins and finishes
// the load, then prints what the plug-ins added and how each added piece behaves. Each scenario
// goes through Begin, which starts a fresh stage and spawns a new body for the one player master,
// so playerBody always names the current stage's body. Golems come from Monster. Time moves only
// where the code calls Time.Simulate.
Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
var seed = args.Length > 1 ? ulong.Parse(args[1]) : 2ul;
NetworkServer.active = true;

// The game loads its own content, the mod loader loads the plug-ins, then the game's load ends.
GameAssets.Load();
// Counted after the game's content and before the plug-ins, so the Skip(count) listings below show
// only what the plug-ins added; taken after Chainloader.Load they would list nothing.
int items = ItemCatalog.allItemDefs.Count, equipment = EquipmentCatalog.equipmentDefs.Count, elites = EliteCatalog.eliteDefs.Count, buffs = BuffCatalog.buffDefs.Count, bodies = BodyCatalog.bodyPrefabs.Count;
// The argument order does not set the load order: Load puts first any plug-in that another one
// names as a dependency.
Chainloader.Load(typeof(Main), typeof(LookingGlassPlugin));
RoR2Application.FinishLoad();

// Strips rich-text tags with a lazy match, so "<style=cIsDamage>20%</style> damage" prints as "20%
// damage"; a null string prints as empty.
static string Text(string token) => Regex.Replace(Language.GetString(token) ?? "", "<.*?>", "");

Console.WriteLine("\n== Content");
var elegy = DLC1Content.Equipment.LunarPortalOnUse;
Console.WriteLine($"equipment {Text(elegy.nameToken)}: droppable {elegy.canDrop}, lunar {elegy.isLunar}; lore: {Text(elegy.loreToken).Split('\n')[0]}");
foreach (var def in ItemCatalog.allItemDefs.Skip(items)) Console.WriteLine($"item {Text(def.nameToken)} ({def.tier}): {Text(def.descriptionToken)}");
foreach (var def in EquipmentCatalog.equipmentDefs.Skip(equipment)) Console.WriteLine($"equipment {Text(def.nameToken)} (cooldown {def.cooldown}s): {Text(def.descriptionToken)}");
foreach (var def in EliteCatalog.eliteDefs.Skip(elites)) Console.WriteLine($"elite {def.name}: {string.Format(Text(def.modifierToken), "Golem")}, health x{def.healthBoostCoefficient}, damage x{def.damageBoostCoefficient}, in {string.Join(", ", CombatDirector.eliteTiers.Where(t => t.eliteTypes.Contains(def)).Select(t => t.name))}");
foreach (var def in BuffCatalog.buffDefs.Skip(buffs)) Console.WriteLine($"buff {def.name}: debuff {def.isDebuff}");
foreach (var prefab in BodyCatalog.bodyPrefabs.Skip(bodies)) Console.WriteLine($"monster {Text(prefab.GetComponent<CharacterBody>().baseNameToken)}: health {prefab.GetComponent<CharacterBody>().baseMaxHealth}, speed {prefab.GetComponent<CharacterBody>().baseMoveSpeed}");

Console.WriteLine("\n== LookingGlass readouts");
// Pairs each LookingGlass stat entry with the name of the item or equipment its key indexes, then
// prints it at one and three stacks; Zip joins each label to its value and stops at the shorter
// list.
foreach (var (kind, index, stats) in ItemDefinitions.allItemDefinitions.Select(x => ("item", Text(ItemCatalog.GetItemDef((ItemIndex)x.Key).nameToken), x.Value))
    .Concat(ItemDefinitions.allEquipmentDefinitions.Select(x => ("equipment", Text(EquipmentCatalog.GetEquipmentDef((EquipmentIndex)x.Key).nameToken), x.Value))))
    foreach (var count in new[] { 1, 3 })
        Console.WriteLine($"{kind} {index} x{count}: {string.Join(" ", stats.descriptions.Zip(stats.calculateValuesFlat(count), (label, value) => label + value))}");

var run = Run.Begin(seed);
var player = UnityEngine.Object.Instantiate((GameObject)GameAssets.Get("RoR2/Base/Core/PlayerMaster.prefab")).GetComponent<CharacterMaster>();
// The master outlives every stage change, so items given in one scenario stay in its inventory for
// the later ones.
UnityEngine.Object.DontDestroyOnLoad(player);
var golemCard = (SpawnCard)GameAssets.Get("RoR2/Base/Golem/cscGolem.asset");

CharacterBody Monster(Vector3 position)
{
    var request = new DirectorSpawnRequest(golemCard, new() { minDistance = 0f, maxDistance = 0f }, new Xoroshiro128Plus(0));
    var body = DirectorCore.instance.TrySpawnObject(request).GetComponent<CharacterMaster>().GetBody();
    body.transform.position = position;
    return body;
}

static string Stats(CharacterBody body) => $"damage {body.damage:0.##}, max health {body.maxHealth:0.##}, jump power {body.jumpPower:0.##}, max jumps {body.maxJumpCount}, move speed {body.moveSpeed:0.##}, attack speed {body.attackSpeed:0.##}";

CharacterBody playerBody = null;

// A new stage with the player at the origin; false when the piece is disabled in the config.
bool Begin(string title, UnityEngine.Object piece)
{
    Console.WriteLine($"\n== {title}");
    // UnityEngine.Object's null test, so a null piece counts as off; the same conversion turns the
    // returned object into the bool.
    if (!piece) Console.WriteLine("disabled in the config");
    else
    {
        Stage.Begin("golemplains");
        playerBody = player.SpawnBody(Vector3.zero);
    }
    return piece;
}

if (Begin("Blessings of Terafirmae", Recovered.LunarWings))
{
    Console.WriteLine($"player, no stacks: {Stats(playerBody)}");
    player.inventory.GiveItem(Recovered.LunarWings);
    Console.WriteLine($"player, 1 stack:   {Stats(playerBody)}");
    // Adds to the one stack already held, giving three.
    player.inventory.GiveItem(Recovered.LunarWings, 2);
    Console.WriteLine($"player, 3 stacks:  {Stats(playerBody)}");
}

if (Begin("The Speedy elite", Recovered.SecretSpeedBuff))
{
    var speedy = Monster(new Vector3(0, 0, 30));
    Console.WriteLine($"golem:        {Stats(speedy)}");
    speedy.AddBuff(Recovered.SecretSpeedBuff);
    Console.WriteLine($"speedy golem: {Stats(speedy)}");
}

// Elegy is switched by a config value rather than by a missing object, so off is mapped to null
// for Begin.
if (Begin("Elegy of Extinction", Recovered.EnableElegy.Value ? elegy : null))
{
    var teleporter = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
    player.inventory.SetEquipmentIndex(elegy.equipmentIndex);
    for (var use = 1; use <= 2; use++)
        Console.WriteLine($"use {use}: used {playerBody.equipmentSlot.ExecuteIfReady()}, shop portal prepared {teleporter.shouldAttemptToSpawnShopPortal}");
}

if (Begin("Overloading Excavator", Recovered.IrradiatingLaser))
{
    var ahead = Monster(new Vector3(0, 0, 20));
    // Distances from the first golem at (0,0,20): itself 0m, (6,0,22) 6.3m, (-5,0,17) 5.8m and
    // (15,0,35) 21.2m, as the pulse lines print them.
    var near = new[] { ahead, Monster(new Vector3(6, 0, 22)), Monster(new Vector3(-5, 0, 17)), Monster(new Vector3(15, 0, 35)) };
    player.inventory.SetEquipmentIndex(Recovered.IrradiatingLaser.equipmentIndex);
    var slot = playerBody.equipmentSlot;
    slot.aimDirection = Vector3.forward;
    slot.UpdateTargets(slot.equipmentIndex, true);
    Console.WriteLine($"aiming: target {slot.currentTarget.hurtBox?.healthComponent.name} at {slot.currentTarget.transformToIndicateAt?.position}, indicator {slot.targetIndicator.active} ({slot.targetIndicator.visualizerPrefab?.name})");
    var health = near.Select(x => x.healthComponent.health).ToArray();
    Console.WriteLine($"use: used {slot.ExecuteIfReady()}, target irradiated {ahead.HasBuff(Recovered.Irradiated)}, laser damage {health[0] - ahead.healthComponent.health:0.##}");
    // Steps one fixed step at a time for 9 seconds, for example 450 steps at 0.02s each, so each
    // pulse is seen on the step it lands.
    for (var step = 1; step <= 9f / Time.fixedDeltaTime; step++)
    {
        Time.Simulate(Time.fixedDeltaTime);
        var now = near.Select(x => x.healthComponent.health).ToArray();
        // Steps where no golem lost health print nothing; health then takes the new values, so
        // each line shows one pulse's damage.
        if (now.SequenceEqual(health)) continue;
        Console.WriteLine($"t={step * Time.fixedDeltaTime:0.00}s pulse: damage to golems at {string.Join(", ", near.Select((x, i) => $"{Vector3.Distance(x.corePosition, ahead.corePosition):0.#}m {health[i] - now[i]:0.##}"))} (player damage {playerBody.damage:0.##}); irradiated {ahead.HasBuff(Recovered.Irradiated)}");
        health = now;
    }
    Console.WriteLine($"after {Recovered.IrradiateDuration.Value}s: irradiated {ahead.HasBuff(Recovered.Irradiated)}");
}

if (Begin("Bottled Wisps", Recovered.OrbOnUse))
{
    var wispTargets = new[] { Monster(new Vector3(10, 0, 0)), Monster(new Vector3(0, 0, -25)), Monster(new Vector3(0, 0, 60)) };
    player.inventory.SetEquipmentIndex(Recovered.OrbOnUse.equipmentIndex);
    var health = wispTargets.Select(x => x.healthComponent.health).ToArray();
    Console.WriteLine($"use: used {playerBody.equipmentSlot.ExecuteIfReady()}");
    Time.Simulate(3f);
    Console.WriteLine($"damage to golems at {string.Join(", ", wispTargets.Select((x, i) => $"{Vector3.Distance(x.corePosition, playerBody.corePosition):0}m {health[i] - x.healthComponent.health:0.##}"))} (player damage {playerBody.damage:0.##})");
}

Console.WriteLine("\n== Wake Cart");
var stages = new[] { "golemplains", "foggyswamp", "wispgraveyard", "blackbeach", "ancientloft", "habitat" };
var panel = new ObjectivePanelController(player);
for (var i = 0; i < stages.Length; i++)
{
    run.stageClearCount = i;
    // Emptied per stage so the lines below report only this stage's messages and drops.
    Chat.log.Clear();
    PickupDropletController.droplets.Clear();
    Stage.Begin(stages[i]);
    playerBody = player.SpawnBody(Vector3.zero);
    var seen = new List<string>();
    var objective = new List<string>();
    // Only on the last stage does the player kill the cart, 5 seconds after it appears; -1 never
    // matches, as the gap is 0 or more.
    var killAt = i == stages.Length - 1 ? 5 : -1;
    int? appeared = null;
    for (var second = 1; second <= 120; second++)
    {
        Time.Simulate(1f);
        foreach (var line in Chat.log.Skip(seen.Count).ToList()) { seen.Add(line); Console.WriteLine($"{stages[i]} t={second}s chat: {Regex.Replace(line, "<.*?>", "")}"); }
        objective.AddRange(panel.Refresh().Select(x => Regex.Replace(x, "<.*?>", "")));
        var cart = Runners.Runner.instances.FirstOrDefault();
        if (cart && appeared == null)
        {
            appeared = second;
            Console.WriteLine($"{stages[i]} t={second}s the cart is {Vector3.Distance(cart.body.corePosition, playerBody.corePosition):0.#}m from the player");
        }
        // While appeared is null the int? difference is null and never equals killAt.
        if (cart && second - appeared == killAt)
        {
            // Damage equal to the remaining health, with no crit, brings health to exactly 0, so
            // TakeDamage reports the death with the player as attacker.
            cart.body.healthComponent.TakeDamage(new DamageInfo { damage = cart.body.healthComponent.health, attacker = playerBody.gameObject });
            Console.WriteLine($"{stages[i]} t={second}s the player kills the cart");
        }
        if (appeared != null && !cart) break;
    }
    // The first objective in full, then only the "(Ns)" countdown of each later one, for example
    // "(45s)"; a line without one adds an empty string.
    if (objective.Count > 0) Console.WriteLine($"{stages[i]} objective: {objective[0]}, then {string.Join(" ", objective.Skip(1).Select(x => Regex.Match(x, @"\(\d+s\)").Value))}");
    foreach (var (info, position, velocity) in PickupDropletController.droplets)
        Console.WriteLine($"{stages[i]} drop: {Text(ItemCatalog.GetItemDef((ItemIndex)info.pickup.pickupIndex.value).nameToken)} at {position}, velocity {velocity}");
    if (appeared == null) Console.WriteLine($"{stages[i]}: no cart");
}
