/*
 * Drives each equipment through the player's equipment slot in a fresh world from World.Begin: a
 * test sets the equipment index, places monsters at chosen positions, fires with ExecuteIfReady
 * and advances the engine with Time.Simulate, then checks health, buffs and texts. Damage is
 * always read as the drop from max health, so every victim is expected to start at full health.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RecoveredAndReformed.Tests;

public class EquipmentTests
{
    [Fact]
    public void ElegyPreparesThePortalOnlyWithATeleporterAndOnce()
    {
        var player = World.Begin();
        var elegy = DLC1Content.Equipment.LunarPortalOnUse;
        Assert.True(elegy.canDrop && elegy.isLunar);
        player.inventory.SetEquipmentIndex(elegy.equipmentIndex);
        // With no teleporter the Elegy refuses to fire; once one exists the first use succeeds and
        // flags the shop portal, and a second use is refused.
        Assert.False(player.equipmentSlot.ExecuteIfReady());
        var teleporter = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        Assert.True(player.equipmentSlot.ExecuteIfReady());
        Assert.True(teleporter.shouldAttemptToSpawnShopPortal);
        Assert.False(player.equipmentSlot.ExecuteIfReady());
    }

    // The player with the Excavator, a monster 20 m ahead, one 6 m beside it and one far off the line.
    static (CharacterBody player, CharacterBody target, CharacterBody near, CharacterBody far) Excavator()
    {
        var player = World.Begin();
        player.inventory.SetEquipmentIndex(Recovered.IrradiatingLaser.equipmentIndex);
        // Seen from the target at (0, 0, 20), the near monster is about 6.3 m away (offset 6, 0,
        // 2) and the far one about 21.2 m (offset 15, 0, 15), on either side of the 12 m pulse
        // radius that the readout test reports.
        return (player, World.Monster(new Vector3(0, 0, 20)), World.Monster(new Vector3(6, 0, 22)), World.Monster(new Vector3(15, 0, 35)));
    }

    /// <summary>
    /// Compares against three decimal places; any healing between hits would show up as less
    /// damage.
    /// </summary>
    static void AssertDamage(float damage, CharacterBody body) => Assert.Equal(body.maxHealth - damage, body.healthComponent.health, 3);

    [Fact]
    public void ExcavatorIrradiatesTheTargetAndItsPulsesHitEnemiesNearIt()
    {
        var (player, target, near, far) = Excavator();
        var slot = player.equipmentSlot;
        // Passing true refreshes the target and the indicator before firing, so the asserts can
        // check that the monster at (0, 0, 20) is picked.
        slot.UpdateTargets(slot.equipmentIndex, true);
        Assert.Same(target.healthComponent, slot.currentTarget.hurtBox.healthComponent);
        Assert.True(slot.targetIndicator.active);
        Assert.Equal("LightningIndicator", slot.targetIndicator.visualizerPrefab.name);
        Assert.True(slot.ExecuteIfReady());
        Assert.True(target.HasBuff(Recovered.Irradiated));
        Assert.False(near.HasBuff(Recovered.Irradiated));
        AssertDamage(0f, target);
        // One hit on both monsters by 2.7 s and three by 8.1 s in all, with the buff gone, fits a
        // pulse about every 2.67 s over the 8 s in the text.
        Time.Simulate(2.7f);
        AssertDamage(player.damage, target);
        AssertDamage(player.damage, near);
        Time.Simulate(5.4f);
        AssertDamage(3 * player.damage, target);
        AssertDamage(3 * player.damage, near);
        AssertDamage(0f, far);
        Assert.False(target.HasBuff(Recovered.Irradiated));
        Assert.Same(RoR2Content.Buffs.Poisoned.iconSprite, Recovered.Irradiated.iconSprite);
        // The text was built at the start, with the pulses edited to 0.
        Assert.Contains("every <style=cIsDamage>8</style> seconds", Language.GetString("EQUIPMENT_IRRADIATINGLASER_DESC"));
    }

    [Fact]
    public void LaserPassesOverAlliesAndDamagesOnlyWhenSetTo()
    {
        var (player, target, _, _) = Excavator();
        var ally = World.Monster(new Vector3(0, 0, 10), TeamIndex.Player);
        Assert.True(player.equipmentSlot.ExecuteIfReady());
        AssertDamage(0f, target);
        // Laser damage is zero at first, so the first shot deals nothing; at 0.5 the second deals
        // half the player's damage, and the ally at (0, 0, 10), between player and target, is
        // untouched.
        Recovered.IrradiatingLaserDamage.Value = 0.5f;
        Assert.True(player.equipmentSlot.ExecuteIfReady());
        AssertDamage(player.damage * 0.5f, target);
        Assert.False(ally.HasBuff(Recovered.Irradiated));
        AssertDamage(0f, ally);
    }

    [Fact]
    public void PulsesFollowTheConfigAndReapplyingStartsOver()
    {
        var (player, target, _, _) = Excavator();
        Recovered.IrradiatePulses.Value = 0;
        Recovered.IrradiateDuration.Value = 4f;
        // With 0 pulses over 4 s a single hit lands after the 4 s, not before 3.9 s.
        Recovered.IrradiatedController.Apply(target, player);
        Time.Simulate(3.9f);
        AssertDamage(0f, target);
        Time.Simulate(4.2f);
        AssertDamage(player.damage, target);

        Recovered.IrradiatePulses.Value = 2;
        Recovered.IrradiatedController.Apply(target, player);
        Time.Simulate(1.5f);
        // With 2 pulses over 4 s the asserts fit one pulse every 2 s: without a restart, a pulse
        // at 2 s would show by the 3.0 s check; after the restart at 1.5 s the next falls at 3.5
        // s, between the checks at 3.0 s and 3.6 s.
        Recovered.IrradiatedController.Apply(target, player);
        Time.Simulate(1.5f);
        AssertDamage(player.damage, target);
        Time.Simulate(0.6f);
        AssertDamage(2 * player.damage, target);
    }

    [Fact]
    public void DeadVictimStopsPulsingAndClientsDoNotFire()
    {
        var (player, target, near, _) = Excavator();
        Assert.True(player.equipmentSlot.ExecuteIfReady());
        // The pulses are centred on the target, so once it dies the near monster takes nothing
        // over the next 9 s.
        target.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
        Time.Simulate(9f);
        AssertDamage(0f, near);
        // With the server inactive the slot refuses to fire even when aimed straight at the near
        // monster, so no buff is applied.
        NetworkServer.active = false;
        player.equipmentSlot.aimDirection = near.corePosition.normalized;
        Assert.False(player.equipmentSlot.ExecuteIfReady());
        Assert.False(near.HasBuff(Recovered.Irradiated));
    }

    [Fact]
    public void BottledWispsSplitBetweenEnemiesInRange()
    {
        var player = World.Begin();
        player.inventory.SetEquipmentIndex(Recovered.OrbOnUse.equipmentIndex);
        // With no enemies present the wisps cannot fire.
        Assert.False(player.equipmentSlot.ExecuteIfReady());
        CharacterBody a = World.Monster(new Vector3(10, 0, 0)), b = World.Monster(new Vector3(0, 0, -25)), outOfRange = World.Monster(new Vector3(0, 0, 60)), ally = World.Monster(new Vector3(5, 0, 0), TeamIndex.Player);
        Assert.True(player.equipmentSlot.ExecuteIfReady());
        Time.Simulate(3f);
        // Six wisps, 2.5 times damage each, split evenly between the two enemies within the 40 m
        // range of the readout: 3 × 2.5 each. The one at 60 m and the ally get none.
        AssertDamage(3 * 2.5f * player.damage, a);
        AssertDamage(3 * 2.5f * player.damage, b);
        AssertDamage(0f, outOfRange);
        AssertDamage(0f, ally);
    }

    [Fact]
    public void SixWispsOnTenEnemiesHitTheSixNearest()
    {
        var player = World.Begin();
        player.inventory.SetEquipmentIndex(Recovered.OrbOnUse.equipmentIndex);
        // Enemies stand every 3 m behind the player, from 3 m to 30 m, so the first six in the
        // list are the six nearest.
        var enemies = Enumerable.Range(1, 10).Select(i => World.Monster(new Vector3(0, 0, -3 * i))).ToList();
        Assert.True(player.equipmentSlot.ExecuteIfReady());
        Time.Simulate(3f);
        Assert.All(enemies.Take(6), e => AssertDamage(2.5f * player.damage, e));
        Assert.All(enemies.Skip(6), e => AssertDamage(0f, e));
    }
}
