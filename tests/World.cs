using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LookingGlass;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecoveredAndReformed.Tests;

// One world per test process: the plug-in loaded by the stand-in chainloader as the example loads it,
// from a config file edited before the start.
public static class World
{
    public static readonly string ConfigFile;

    static World()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "recovered-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Paths.ConfigPath);
        ConfigFile = Path.Combine(Paths.ConfigPath, Main.GUID + ".cfg");
        File.WriteAllText(ConfigFile, "[Speedy Elite]\nHealth Multiplier = 0\n[Overloading Excavator]\nLaser Damage = 0.5\nIrradiate Pulses = 0\n[Blessings of Terafirmae]\nJump Height Multiplier = 1\n[Wake Cart]\nMovement Speed = 25\nStage List = fungal ,  mire,golemplains - loop,\n");
        NetworkServer.active = true;
        GameAssets.Load();
        Chainloader.Load(typeof(Main), typeof(LookingGlassPlugin));
        RoR2Application.FinishLoad();
    }

    public static T Asset<T>(string key) where T : Object => (T)GameAssets.Get("RoR2/" + key);

    // A new stage of a new run, with the live settings back at their defaults and the cart's chance
    // as given; gives the player's body at the origin.
    public static CharacterBody Begin(string stage = "golemplains", float cartChance = 0f, int cleared = 0, ulong seed = 1)
    {
        NetworkServer.active = true;
        foreach (var (type, owner) in new (Type, object)[] { (typeof(Recovered), null), (typeof(Runners), null), (typeof(Runners.Kind), Runners.kinds[0]) })
            foreach (var field in type.GetFields().Where(f => f.IsStatic == (owner == null)))
                if (field.GetValue(owner) is ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
        Runners.kinds[0].chance.Value = cartChance;
        Run.Begin(seed).stageClearCount = cleared;
        Chat.log.Clear();
        PickupDropletController.droplets.Clear();
        Stage.Begin(stage);
        return Spawn("Base/Core/PlayerMaster", Vector3.zero, TeamIndex.Player);
    }

    public static CharacterBody Monster(Vector3 position, TeamIndex team = TeamIndex.Monster) => Spawn("Base/Golem/GolemMaster", position, team);

    public static CharacterBody Spawn(string master, Vector3 position, TeamIndex team)
    {
        var copy = Object.Instantiate(Asset<GameObject>(master + ".prefab")).GetComponent<CharacterMaster>();
        copy.teamIndex = team;
        return copy.SpawnBody(position);
    }
}
