// Stand-in for the LookingGlass mod: a plug-in with its GUID, and the item stat readouts it shows,
// kept by item and equipment index.
using System;
using System.Collections.Generic;
using BepInEx;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin { }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public class ItemStatsDef
    {
        public enum ValueType { Healing, Damage, Utility, Health }
        public enum MeasurementUnits { Percentage, Seconds, Number, Meters }

        public List<string> descriptions = [];
        public List<ValueType> valueTypes = [];
        public List<MeasurementUnits> measurementUnits = [];
        public Func<int, List<float>> calculateValuesFlat;
    }

    public static class ItemDefinitions
    {
        public static Dictionary<int, ItemStatsDef> allItemDefinitions = [];
        public static Dictionary<int, ItemStatsDef> allEquipmentDefinitions = [];
    }
}
