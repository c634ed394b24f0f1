/*
 * Tests the Wake Cart runner: its body prefab, whether and when it spawns on a stage, its
 * countdown and escape, its drops, and which stages allow it. A stage's RunnerSpawner keeps a
 * queue of pending spawns with their delays, and a missing spawner means no spawn was planned for
 * that stage.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace RecoveredAndReformed.Tests;

public class RunnerTests
{
    static Runners.RunnerSpawner Spawner => Stage.instance.GetComponent<Runners.RunnerSpawner>();

    static Runners.Runner Appear()
    {
        // Runs the engine one second at a time for up to 100 s, past the longest delay of 90 s,
        // until a single runner exists.
        for (var second = 0; second < 100 && Runners.Runner.instances.Count == 0; second++) Time.Simulate(1f);
        return Assert.Single(Runners.Runner.instances);
    }

    [Fact]
    public void CartIsSetUpAndRegistered()
    {
        var body = World.Asset<GameObject>("Junk_DLC4/Cart/CartBody.prefab");
        var stats = body.GetComponent<CharacterBody>();
        Assert.Equal((1, 800f, "CART_BODY_NAME"), (stats.baseJumpCount, stats.baseMaxHealth, stats.baseNameToken));
        var machine = body.GetComponent<EntityStateMachine>();
        Assert.Equal(typeof(EntityStates.GenericCharacterMain), machine.initialStateType.stateType);
        Assert.Same(machine, body.GetComponent<CharacterDeathBehavior>().deathStateMachine);
        var group = body.GetComponentInChildren<HurtBoxGroup>();
        // Two hurt boxes, one of them a bullseye.
        Assert.Equal((2, 1), (group.hurtBoxes.Length, group.bullseyeCount));
        Assert.Same(Runners.kinds[0].log, body.GetComponent<DeathRewards>().logUnlockableDef);
        Assert.Same(body, World.Asset<GameObject>("Junk_DLC4/Cart/CartMaster.prefab").GetComponent<CharacterMaster>().bodyPrefab);
        Assert.Contains(body, BodyCatalog.bodyPrefabs);
    }

    [Fact]
    public void CartAppearsCountsDownAndEscapesWithNothingLeft()
    {
        var player = World.Begin("fungal", 1f);
        var start = Time.time;
        var panel = new ObjectivePanelController(player.master);
        var cart = Appear();
        // The delay lies between 20 s and 90 s; Appear steps whole seconds, so up to one extra
        // second can pass, giving 91.
        Assert.InRange(Time.time - start, 20f, 91f);
        // The cart spawns 30 m to 60 m from the player.
        Assert.InRange(Vector3.Distance(cart.body.corePosition, player.corePosition), 30f, 60f);
        Assert.Equal("<style=cIsUtility>A Wake Cart has appeared... catch it before it escapes!</style>", Assert.Single(Chat.log));
        // The countdown starts at 20 s and reads 19 s one second later.
        Assert.Equal(["Defeat the <style=cIsUtility>Wake Cart</style> (20s)"], panel.Refresh());
        Time.Simulate(1f);
        Assert.Equal(["Defeat the <style=cIsUtility>Wake Cart</style> (19s)"], panel.Refresh());
        Assert.Empty(panel.Refresh());
        var master = cart.body.master;
        // At 20 s in all the cart escapes: body and master are destroyed, so both test false, and
        // nothing drops.
        Time.Simulate(19f);
        Assert.Equal("<style=cIsUtility>The Wake Cart escaped.</style>", Chat.log.Last());
        Assert.False(cart.body);
        Assert.False(master);
        Assert.Empty(panel.Refresh());
        Assert.Empty(PickupDropletController.droplets);
    }

    [Fact]
    public void KilledCartDropsFromTheLargeChestTable()
    {
        var player = World.Begin("fungal", 1f);
        var cart = Appear();
        cart.body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = player.gameObject });
        var drop = Assert.Single(PickupDropletController.droplets);
        // A cart killed by the player drops one item from the large chest table at its core
        // position.
        Assert.Contains(ItemCatalog.GetItemDef((ItemIndex)drop.info.pickup.pickupIndex.value), World.Asset<PickupDropTable>("Base/Chest2/dtChest2.asset").items);
        Assert.Equal(cart.body.corePosition, drop.position);

        World.Begin("fungal", 1f);
        // Two more kills, one with drops set to 0 and one with no drop table, must add no
        // droplets; the empty check at the end also relies on World.Begin clearing the droplet
        // from the first kill.
        Runners.kinds[0].drops.Value = 0;
        Appear().body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
        var table = Runners.kinds[0].dropTable;
        Runners.kinds[0].dropTable = null;
        World.Begin("fungal", 1f);
        Appear().body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
        // The table is put back so later tests still have one.
        Runners.kinds[0].dropTable = table;
        Assert.Empty(PickupDropletController.droplets);
    }

    [Fact]
    public void StageListIsReadAsWrittenAndLoopStagesWaitForFiveClears()
    {
        // Edited before the start to "fungal ,  mire,golemplains - loop,".
        Assert.Equal(new Dictionary<string, int> { ["fungal"] = 0, ["mire"] = 0, ["golemplains"] = 5 }, Runners.kinds[0].stages);
        World.Begin("golemplains", 1f, cleared: 4);
        Assert.Null(Spawner);
        World.Begin("golemplains", 1f, cleared: 5);
        Assert.Single(Spawner.queue);
        World.Begin("foggyswamp", 1f);
        Assert.Null(Spawner);
    }

    [Fact]
    public void ChanceExpansionAndSeedDecideTheSpawn()
    {
        for (ulong seed = 1; seed <= 20; seed++)
        {
            World.Begin("fungal", 0.5f, seed: seed);
            // Multiplication binds tighter than XOR, so the seed is XORed with the constant
            // itself; the first normalized float decides the spawn.
            var roll = new Xoroshiro128Plus(seed ^ 1ul * 0x9E3779B97F4A7C15ul).nextNormalizedFloat;
            // The spawner exists exactly when the roll is below the 0.5 chance.
            Assert.Equal(roll < 0.5f, Spawner != null);
        }
        World.Begin("fungal", 1f, seed: 7);
        var delay = Spawner.queue[0].Item2;
        Assert.InRange(delay, 20f, 90f);
        World.Begin("fungal", 1f, seed: 7);
        // The same seed gives the same delay.
        Assert.Equal(delay, Spawner.queue[0].Item2);
        // Disabling the runner's expansion stops the spawner even at chance 1.
        Run.instance.disabledExpansions.Add(Runners.kinds[0].expansion);
        Stage.Begin("fungal");
        Assert.Null(Spawner);
    }

    [Fact]
    public void SpawnWaitsForALivingPlayer()
    {
        var player = World.Begin("fungal", 1f);
        player.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
        // With the only player dead, 95 s pass with no cart while the spawn stays queued.
        Time.Simulate(95f);
        Assert.Empty(Runners.Runner.instances);
        Assert.Single(Spawner.queue);
        World.Spawn("Base/Core/PlayerMaster", Vector3.zero, TeamIndex.Player);
        // After a living player spawns, the cart appears within 5.1 s.
        Time.Simulate(5.1f);
        Assert.Single(Runners.Runner.instances);
    }

    [Fact]
    public void ImmuneCartLosesItsRoots()
    {
        World.Begin("fungal", 1f);
        var cart = Appear();
        // The cart cannot be stunned, and Entangle and Jailed are stripped within one fixed step.
        Assert.False(cart.GetComponent<SetStateOnHurt>().canBeStunned);
        cart.body.AddTimedBuff(RoR2Content.Buffs.Entangle, 5f);
        cart.body.AddBuff(DLC3Content.Buffs.Jailed);
        Time.Simulate(Time.fixedDeltaTime);
        Assert.False(cart.body.HasBuff(RoR2Content.Buffs.Entangle));
        Assert.False(cart.body.HasBuff(DLC3Content.Buffs.Jailed));
    }
}
