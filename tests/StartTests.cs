/*
 * Checks what is set up at the start: the written config file and the LookingGlass stat readouts.
 * The readouts read the config as it is now, while what lines they have is fixed when they are
 * registered.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using UnityEngine;

namespace RecoveredAndReformed.Tests;

public class StartTests
{
    [Fact]
    public void ConfigFileHoldsEverySettingAndEditedValuesAreUsed()
    {
        World.Begin();
        var text = File.ReadAllText(World.ConfigFile);
        // Every setting writes one "# Default value" line, 37 in all.
        Assert.Equal(37, Regex.Matches(text, "^# Default value: ", RegexOptions.Multiline).Count);
        Assert.Contains("[Recovered Content]\n\n## Lunar equipment. Prepares a Lunar (Blue) Portal at the teleporter.\n# Setting type: Boolean\n# Default value: true\nEnable Elegy of Extinction = true\n", text);
        // The default of -1 is kept in the file while the edited 0 is the value.
        Assert.Contains("## Negative to match Blazing elites.\n# Setting type: Single\n# Default value: -1\nHealth Multiplier = 0\n", text);
        Assert.Contains("# Default value: 0.1\nChance Per Stage = 0.1\n", text);
        // A move speed of 25 shows that a value from the file reaches the cart prefab.
        Assert.Equal(25f, World.Asset<GameObject>("Junk_DLC4/Cart/CartBody.prefab").GetComponent<CharacterBody>().baseMoveSpeed);
    }

    static ItemStatsDef Readout(ItemDef def) => ItemDefinitions.allItemDefinitions[(int)def.itemIndex];
    static ItemStatsDef Readout(EquipmentDef def) => ItemDefinitions.allEquipmentDefinitions[(int)def.equipmentIndex];
    /// <summary>
    /// Calls a private static registration method of the non-public LookingGlassCompat by
    /// reflection, so the readouts are rebuilt after the config changes.
    /// </summary>
    static void Register(string stats) => typeof(Main).Assembly.GetType("RecoveredAndReformed.LookingGlassCompat").GetMethod(stats, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

    [Fact]
    public void LookingGlassReadoutsFollowTheConfigAndTheStacks()
    {
        // Registered at the start, where the jump multiplier was edited to 1, laser damage to 0.5
        // and the pulses to 0.
        World.Begin();
        var wings = Readout(Recovered.LunarWings);
        Assert.Equal(["Damage: ", "Max Health: "], wings.descriptions);
        Assert.Equal([ItemStatsDef.ValueType.Damage, ItemStatsDef.ValueType.Healing], wings.valueTypes);
        // Three stacks at 0.25 each give 0.75 damage and 0.75 health; with damage at 0.5, one
        // stack gives 0.5 damage while health stays 0.25.
        Assert.Equal([0.75f, 0.75f], wings.calculateValuesFlat(3));
        Recovered.LunarWingsDamage.Value = 0.5f;
        Assert.Equal([0.5f, 0.25f], wings.calculateValuesFlat(1));
        var laser = Readout(Recovered.IrradiatingLaser);
        Assert.Equal(["Laser Damage: ", "Irradiate Duration: ", "Pulses: ", "Pulse Damage: ", "Pulse Radius: "], laser.descriptions);
        Recovered.IrradiatePulses.Value = -2;
        // Pulses set to -2 read as 1, alongside pulse damage 1 and a 12 m radius.
        Assert.Equal([0f, 8f, 1f, 1f, 12f], laser.calculateValuesFlat(1));
        Assert.Equal([6f, 2.5f, 40f], Readout(Recovered.OrbOnUse).calculateValuesFlat(1));
        Assert.Equal(["Movement Speed: ", "Attack Speed: "], Readout(Recovered.SecretSpeedEquipment).descriptions);

        Recovered.LunarWingsJumpPower.Value = 1.5f;
        Register("RegisterItemStats");
        Register("RegisterEquipmentStats");
        // Registered with the jump multiplier at 1 there were only two lines; with 1.5 a Jump
        // Height line follows, 0.5 at three stacks.
        Assert.Equal("Jump Height: ", Readout(Recovered.LunarWings).descriptions[2]);
        Assert.Equal(0.5f, Readout(Recovered.LunarWings).calculateValuesFlat(3)[2]);
        // Registered again now, the laser readout no longer starts with Laser Damage.
        Assert.Equal("Irradiate Duration: ", Readout(Recovered.IrradiatingLaser).descriptions[0]);
    }
}
