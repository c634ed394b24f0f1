// Stand-in for MMHOOK's hooks on the game (On.RoR2): each hooked game method runs through its hooks,
// the last one added outermost, down to the stand-in game's own body.
using System;
using System.Collections.Generic;
using RoR2;

namespace On.RoR2
{
    public static class EquipmentSlot
    {
        public delegate bool orig_FireLunarPortalOnUse(global::RoR2.EquipmentSlot self);
        public delegate bool hook_FireLunarPortalOnUse(orig_FireLunarPortalOnUse orig, global::RoR2.EquipmentSlot self);
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, EquipmentDef equipmentDef);
        public delegate void orig_UpdateTargets(global::RoR2.EquipmentSlot self, EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget);
        public delegate void hook_UpdateTargets(orig_UpdateTargets orig, global::RoR2.EquipmentSlot self, EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget);

        internal static readonly List<hook_FireLunarPortalOnUse> fireLunarPortalOnUse = [];
        internal static readonly List<hook_PerformEquipmentAction> performEquipmentAction = [];
        internal static readonly List<hook_UpdateTargets> updateTargets = [];

        public static event hook_FireLunarPortalOnUse FireLunarPortalOnUse { add => fireLunarPortalOnUse.Add(value); remove => fireLunarPortalOnUse.Remove(value); }
        public static event hook_PerformEquipmentAction PerformEquipmentAction { add => performEquipmentAction.Add(value); remove => performEquipmentAction.Remove(value); }
        public static event hook_UpdateTargets UpdateTargets { add => updateTargets.Add(value); remove => updateTargets.Remove(value); }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        internal static readonly List<hook_RecalculateStats> recalculateStats = [];

        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
    }

    internal static class Hooks
    {
        // Wraps the game's own body in each hook in turn, so the last hook added is called first.
        internal static TOrig Chain<TOrig, THook>(List<THook> hooks, TOrig own, Func<THook, TOrig, TOrig> wrap)
        {
            foreach (var hook in hooks) own = wrap(hook, own);
            return own;
        }
    }
}
