/*
 * Supplies the LookingGlass mod's stat tooltips with entries for this mod's wings item and three
 * equipment pieces. Init defers two registration passes until the item and equipment catalogs are
 * ready, so each definition has a real index. Each pass pairs display rows (label, value type,
 * unit) with functions that compute the value. AddItem and AddEquipment turn those pairs into an
 * ItemStatsDef and store it at the definition's catalog index. The value functions read config
 * when LookingGlass runs the calculation, not once at registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using LookingGlass.ItemStatsNameSpace;
using R2API;
using RoR2;
using UnityEngine;

namespace RecoveredAndReformed
{
    internal static class LookingGlassCompat
    {
        public const string GUID = "droppod.lookingglass";
        
        /// <summary>
        /// True only when the BepInEx chainloader's table of loaded plugins has an entry under
        /// GUID.
        /// </summary>
        public static bool IsLookingGlassInstalled => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(GUID);

        /// <summary>
        /// NoInlining keeps each method's references to LookingGlass types inside its own body, so
        /// they are resolved only when that method itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            // CallWhenAvailable runs the callback at once if the catalog is already available,
            // otherwise later; before that, itemIndex would still be None and the guard in AddItem
            // would drop the entry.
            ItemCatalog.availability.CallWhenAvailable(RegisterItemStats);
            EquipmentCatalog.availability.CallWhenAvailable(RegisterEquipmentStats);
        }

        /// <summary>
        /// One tooltip row, without its value.
        /// </summary>
        private struct Line
        {
            public string description;
            public ItemStatsDef.ValueType valueType;
            public ItemStatsDef.MeasurementUnits units;

            public Line(string description, ItemStatsDef.ValueType valueType, ItemStatsDef.MeasurementUnits units)
            {
                this.description = description;
                this.valueType = valueType;
                this.units = units;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ItemStatsDef Create(IEnumerable<Line> lines)
        {
            var defs = new ItemStatsDef();
            // The three lists are appended in the same order, so position i in each describes the
            // same row and lines up with position i of the calculated values.
            foreach (var l in lines)
            {
                defs.descriptions.Add(l.description);
                defs.valueTypes.Add(l.valueType);
                defs.measurementUnits.Add(l.units);
            }
            return defs;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddItem(ItemDef item, List<(Line line, Func<int, float> value)> stats)
        {
            // Returns without registering when the definition is missing, has no catalog index
            // yet, or has no rows.
            if (!item || item.itemIndex == ItemIndex.None || stats.Count == 0) return;
            var defs = Create(stats.Select(x => x.line));
            // Each call re-runs every value function with the current stack count; for example, if
            // LunarWingsDamage is 0.1, a stack of 3 yields 0.3.
            defs.calculateValuesFlat = (count) => stats.Select(x => x.value(count)).ToList();
            // Stored by catalog index, replacing whatever definition that slot already held.
            ItemDefinitions.allItemDefinitions[(int)item.itemIndex] = defs;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddEquipment(EquipmentDef equip, List<(Line line, Func<float> value)> stats)
        {
            if (!equip || equip.equipmentIndex == EquipmentIndex.None || stats.Count == 0) return;
            var defs = Create(stats.Select(x => x.line));
            // The count argument is ignored because equipment values do not depend on a stack
            // count.
            defs.calculateValuesFlat = (_) => stats.Select(x => x.value()).ToList();
            ItemDefinitions.allEquipmentDefinitions[(int)equip.equipmentIndex] = defs;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterItemStats()
        {
            try
            {
                if (Recovered.EnableLunarWings.Value)
                {
                    var stats = new List<(Line, Func<int, float>)>
                    {
                        (new Line("Damage: ", ItemStatsDef.ValueType.Damage, ItemStatsDef.MeasurementUnits.Percentage), count => Recovered.LunarWingsDamage.Value * count),
                        (new Line("Max Health: ", ItemStatsDef.ValueType.Healing, ItemStatsDef.MeasurementUnits.Percentage), count => Recovered.LunarWingsHealth.Value * count),
                    };
                    // The jump row is added only when the multiplier is not 1, and it shows the
                    // extra over the base; 1.5 shows as 0.5 no matter how many are stacked.
                    if (Recovered.LunarWingsJumpPower.Value != 1f)
                    {
                        stats.Add((new Line("Jump Height: ", ItemStatsDef.ValueType.Health, ItemStatsDef.MeasurementUnits.Percentage), _ => Recovered.LunarWingsJumpPower.Value - 1f));
                    }
                    AddItem(Recovered.LunarWings, stats);
                }
            }
            catch (Exception e)
            {
                // Logged and not rethrown, so a failure leaves later entries in this pass
                // unregistered but does not escape the catalog callback.
                Main.Log.LogError("Failed to register LookingGlass item stats: " + e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterEquipmentStats()
        {
            try
            {
                if (Recovered.EnableIrradiatingLaser.Value)
                {
                    var stats = new List<(Line, Func<float>)>();
                    // With zero or negative laser damage the row is left out, so the list may
                    // start at the duration row.
                    if (Recovered.IrradiatingLaserDamage.Value > 0)
                    {
                        stats.Add((new Line("Laser Damage: ", ItemStatsDef.ValueType.Damage, ItemStatsDef.MeasurementUnits.Percentage), () => Recovered.IrradiatingLaserDamage.Value));
                    }
                    stats.Add((new Line("Irradiate Duration: ", ItemStatsDef.ValueType.Utility, ItemStatsDef.MeasurementUnits.Seconds), () => Recovered.IrradiateDuration.Value));
                    // The shown pulse count is at least 1; a configured 0 displays as 1.
                    stats.Add((new Line("Pulses: ", ItemStatsDef.ValueType.Utility, ItemStatsDef.MeasurementUnits.Number), () => Math.Max(1, Recovered.IrradiatePulses.Value)));
                    stats.Add((new Line("Pulse Damage: ", ItemStatsDef.ValueType.Damage, ItemStatsDef.MeasurementUnits.Percentage), () => Recovered.IrradiatePulseDamage.Value));
                    stats.Add((new Line("Pulse Radius: ", ItemStatsDef.ValueType.Utility, ItemStatsDef.MeasurementUnits.Meters), () => Recovered.IrradiatePulseRadius.Value));
                    AddEquipment(Recovered.IrradiatingLaser, stats);
                }
                
                // Each equipment has its own enable flag, but all share one try block, so an
                // exception in the laser block skips this and the next registration.
                if (Recovered.EnableOrbOnUse.Value)
                {
                    AddEquipment(Recovered.OrbOnUse, new()
                    {
                        (new Line("Orbs: ", ItemStatsDef.ValueType.Damage, ItemStatsDef.MeasurementUnits.Number), () => Recovered.OrbOnUseCount.Value),
                        (new Line("Orb Damage: ", ItemStatsDef.ValueType.Damage, ItemStatsDef.MeasurementUnits.Percentage), () => Recovered.OrbOnUseDamage.Value),
                        (new Line("Range: ", ItemStatsDef.ValueType.Utility, ItemStatsDef.MeasurementUnits.Meters), () => Recovered.OrbOnUseRange.Value),
                    });
                }
                
                if (Recovered.EnableSecretSpeed.Value)
                {
                    AddEquipment(Recovered.SecretSpeedEquipment, new()
                    {
                        (new Line("Movement Speed: ", ItemStatsDef.ValueType.Utility, ItemStatsDef.MeasurementUnits.Percentage), () => Recovered.SecretSpeedMoveSpeed.Value),
                        (new Line("Attack Speed: ", ItemStatsDef.ValueType.Damage, ItemStatsDef.MeasurementUnits.Percentage), () => Recovered.SecretSpeedAttackSpeed.Value),
                    });
                }
            }
            catch (Exception e)
            {
                Main.Log.LogError("Failed to register LookingGlass equipment stats: " + e);
            }
        }
    }
}
