/*
 * Checks MonsterLookup, which turns a name into a character spawn card, its cost-to-category rule,
 * and FamilyMember, which resolves to a director card holder or null.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace RecoveredAndReformed.Tests;

public class LookupTests
{
    static CharacterSpawnCard Golem => World.Asset<CharacterSpawnCard>("Base/Golem/cscGolem.asset");

    [Fact]
    public void FindsCardsByEveryNameInAnyCase()
    {
        World.Begin();
        // Card name, master name, body name, name token and display name all match, in any case;
        // the first card of the first runner kind is the cart.
        foreach (var name in new[] { "cscCart", "cartmaster", "CARTBODY", "CART_BODY_NAME", "wake cart" }) Assert.Same(Runners.kinds[0].cards[0], MonsterLookup.Find(name));
        foreach (var name in new[] { "CSCGOLEM", "GolemMaster", "golembody", "GOLEM_BODY_NAME", "Stone Golem" }) Assert.Same(Golem, MonsterLookup.Find(name));
        // When none of the names given matches, the result is null.
        Assert.Null(MonsterLookup.Find("nothing", "at all"));
    }

    static CharacterSpawnCard Card(string name, GameObject master)
    {
        var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
        card.name = name;
        card.prefab = master;
        return card;
    }

    [Fact]
    public void OriginalsWinOverClonesAndUnregisteredMastersAreSkipped()
    {
        World.Begin();
        // The clone and the original share one registered master, so a search by master name must
        // prefer the card without "(Clone)", while the exact card name still finds the clone.
        var master = new GameObject("TwinMaster");
        ContentAddition.AddMaster(master);
        var clone = Card("cscTwin(Clone)", master);
        var original = Card("cscTwin", master);
        // StrayMaster is never passed to ContentAddition.AddMaster, so its card is expected to
        // stay unfound.
        Card("cscStray", new GameObject("StrayMaster"));
        Time.Simulate(Time.fixedDeltaTime);
        Assert.Null(MonsterLookup.Find("cscStray"));
        Assert.Same(original, MonsterLookup.Find("TwinMaster"));
        Assert.Same(clone, MonsterLookup.Find("cscTwin(Clone)"));
    }

    [Fact]
    public void CategoryFollowsTheCost()
    {
        var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
        // The boundaries: below 80 is a basic monster, 80 to 399 a miniboss, 400 and up a
        // champion.
        foreach (var (cost, category) in new[] { (79, DirectorAPI.MonsterCategory.BasicMonsters), (80, DirectorAPI.MonsterCategory.Minibosses), (399, DirectorAPI.MonsterCategory.Minibosses), (400, DirectorAPI.MonsterCategory.Champions) })
        {
            card.directorCreditCost = cost;
            Assert.Equal(category, MonsterLookup.CategoryFromCost(card));
        }
    }

    [Fact]
    public void FamilyMembersResolveToCardHolders()
    {
        World.Begin();
        var vanilla = FamilyMember.Vanilla("Base/Golem/cscGolem").Resolve();
        Assert.Same(Golem, vanilla.Card.spawnCard);
        // A vanilla path resolves with weight 1 and the category its cost gives.
        Assert.Equal((1, DirectorAPI.MonsterCategory.BasicMonsters), (vanilla.Card.selectionWeight, vanilla.MonsterCategory));
        // An explicit category wins over the cost, and "wake cart" is matched among the names
        // given.
        var modded = FamilyMember.Modded(DirectorAPI.MonsterCategory.Champions, "wake cart", "cart").Resolve();
        Assert.Same(Runners.kinds[0].cards[0], modded.Card.spawnCard);
        Assert.Equal(DirectorAPI.MonsterCategory.Champions, modded.MonsterCategory);
        var holder = new DirectorAPI.DirectorCardHolder { Card = new DirectorCard { spawnCard = Golem, selectionWeight = 5, spawnDistance = DirectorCore.MonsterSpawnDistance.Far, preventOverhead = true, minimumStageCompletions = 2 }, MonsterCategory = DirectorAPI.MonsterCategory.Minibosses };
        var copy = FamilyMember.FromHolder(holder).Resolve();
        // The copy keeps spawn distance, overhead, stage completions and category, but its weight
        // comes out 1, not the holder's 5.
        Assert.Equal((1, DirectorCore.MonsterSpawnDistance.Far, true, 2, DirectorAPI.MonsterCategory.Minibosses), (copy.Card.selectionWeight, copy.Card.spawnDistance, copy.Card.preventOverhead, copy.Card.minimumStageCompletions, copy.MonsterCategory));
        Assert.Null(FamilyMember.Modded(null, "missing monster").Resolve());
        Assert.Null(FamilyMember.Vanilla("Base/Missing/cscMissing").Resolve());
    }
}
