/*
 * Checks the stat changes from Terafirmae and the speedy elite buff, and how the speedy elite, its
 * equipment, text and colour ramp are registered.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace RecoveredAndReformed.Tests;

public class StatTests
{
    [Fact]
    public void TerafirmaeTradesJumpsForDamageAndHealth()
    {
        var player = World.Begin();
        float damage = player.damage, health = player.maxHealth, jump = player.jumpPower;
        Assert.Equal(2, player.maxJumpCount);
        player.inventory.GiveItem(Recovered.LunarWings, 3);
        // Three stacks give 1 + 3 × 0.25 = 1.75 times damage and health, jump power halves, and
        // the two jumps drop to one.
        Assert.Equal(damage * 1.75f, player.damage, 3);
        Assert.Equal(health * 1.75f, player.maxHealth, 3);
        Assert.Equal(jump * 0.5f, player.jumpPower, 3);
        Assert.Equal(1, player.maxJumpCount);
        // The texts were built at the start, with the jump multiplier edited to 1.
        Assert.EndsWith("...BUT <style=cIsHealth>lose all extra jumps</style>.", Language.GetString("ITEM_LUNARWINGS_DESC"));
        Assert.EndsWith("BUT you can no longer reach the skies.</style>", Language.GetString("ITEM_LUNARWINGS_PICKUP"));
    }

    [Fact]
    public void JumpMultiplierAppliesOnceAndExtraJumpsStayWhenAllowed()
    {
        var player = World.Begin();
        var jump = player.jumpPower;
        player.inventory.GiveItem(Recovered.LunarWings);
        // Recalculating twice and adding four more stacks still leave jump power at half, so the
        // multiplier is not compounded per recalculation or per stack.
        player.RecalculateStats();
        player.RecalculateStats();
        Assert.Equal(jump * 0.5f, player.jumpPower, 3);
        player.inventory.GiveItem(Recovered.LunarWings, 4);
        Assert.Equal(jump * 0.5f, player.jumpPower, 3);
        // With extra jumps allowed, both jumps stay.
        Recovered.LunarWingsNoExtraJumps.Value = false;
        player.RecalculateStats();
        Assert.Equal(2, player.maxJumpCount);
    }

    [Fact]
    public void SpeedyEliteIsRegisteredAndItsBuffSpeedsUpTheBody()
    {
        World.Begin();
        var monster = World.Monster(new Vector3(0, 0, 30));
        float speed = monster.moveSpeed, attack = monster.attackSpeed;
        monster.AddBuff(Recovered.SecretSpeedBuff);
        // The buff doubles move speed and multiplies attack speed by 1.5; removing it restores the
        // speed.
        Assert.Equal(speed * 2f, monster.moveSpeed, 3);
        Assert.Equal(attack * 1.5f, monster.attackSpeed, 3);
        monster.RemoveBuff(Recovered.SecretSpeedBuff);
        Assert.Equal(speed, monster.moveSpeed, 3);

        var elite = Recovered.SecretSpeedBuff.eliteDef;
        Assert.Same(Recovered.SecretSpeedEquipment, elite.eliteEquipmentDef);
        // The elite is in the first two tiers, not the third.
        Assert.Equal([true, true, false], CombatDirector.eliteTiers.Select(t => t.eliteTypes.Contains(elite)));
        // Health was edited to 0, which stays; damage is negative, so it is Blazing's.
        Assert.Equal(0f, elite.healthBoostCoefficient);
        Assert.Equal(2f, elite.damageBoostCoefficient);
        Assert.Equal(0.00025f, Recovered.SecretSpeedEquipment.dropOnDeathChance);
        Assert.Same(World.Asset<Sprite>("Junk_DLC1/texAffixSecretSpeedIcon.png"), Recovered.SecretSpeedEquipment.pickupIconSprite);
        // The modifier token formats its argument into "Speedy Golem".
        Assert.Equal("Speedy Golem", string.Format(Language.GetString(elite.modifierToken), "Golem"));
        // The asset has no colour: gold, and a ramp from dark gold to white.
        var gold = new Color(1f, 0.85f, 0.35f);
        Assert.Equal(gold, Recovered.SecretSpeedBuff.buffColor);
        var ramp = EliteCatalog.ramps[elite];
        Assert.Equal((256, 8), (ramp.width, ramp.height));
        // Pixel (0, 7) has green 0.85 × 0.15 = 0.1275 (dark gold) and full alpha, and pixel (255,
        // 0) has full blue at the white end.
        Assert.Equal(gold.g * 0.15f, ramp.GetPixel(0, 7).g, 3);
        Assert.Equal(1f, ramp.GetPixel(0, 7).a);
        Assert.Equal(1f, ramp.GetPixel(255, 0).b, 3);
    }
}
