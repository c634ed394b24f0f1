/*
 * Turns monster spawn cards, whether from the base game or from other mods, into director card
 * holders. MonsterLookup keeps a case-insensitive index from names to spawn cards. When a lookup
 * misses, it rebuilds that index from every loaded CharacterSpawnCard, at most once per frame.
 * FamilyMember holds a deferred way to get a card plus director settings, and Resolve turns it
 * into a holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace RecoveredAndReformed;

// Finds the SpawnCard of a monster from some other mod, by any of its names.
public static class MonsterLookup {

	static readonly Dictionary<string, CharacterSpawnCard> index =
		new Dictionary<string, CharacterSpawnCard>(StringComparer.OrdinalIgnoreCase);
	static int indexedFrame = -1;

	public static CharacterSpawnCard Find(params string[] names) {
		CharacterSpawnCard found = TryIndex(names);
		// A hit returns at once. A miss only forces a rescan if none ran this frame, so repeated
		// misses within one frame return null cheaply.
		if (found || indexedFrame == Time.frameCount) return found;
		Rebuild();
		return TryIndex(names);
	}

	static CharacterSpawnCard TryIndex(string[] names) {
		foreach (string name in names)
			if (index.TryGetValue(name, out CharacterSpawnCard csc) && csc && csc.prefab) return csc;
		return null;
	}

	static void Rebuild() {
		indexedFrame = Time.frameCount;
		index.Clear();
		// Sorting on a bool puts false first, so original cards come before "(Clone)" copies, and
		// since Add keeps the first entry for a key, the originals win shared names.
		foreach (CharacterSpawnCard csc in Resources.FindObjectsOfTypeAll<CharacterSpawnCard>().OrderBy(x => x && x.name.EndsWith("(Clone)"))) {
			if (!csc || !csc.prefab) continue;
			// Cards whose prefab is not a registered master are left out of the index.
			if (MasterCatalog.FindMasterIndex(csc.prefab) == MasterCatalog.MasterIndex.none) continue;
			Add(csc.name, csc);
			Add(csc.prefab.name, csc);
			CharacterMaster master = csc.prefab.GetComponent<CharacterMaster>();
			if (!master || !master.bodyPrefab) continue;
			Add(master.bodyPrefab.name, csc);

			CharacterBody body = master.bodyPrefab.GetComponent<CharacterBody>();
			if (!body || string.IsNullOrEmpty(body.baseNameToken)) continue;
			Add(body.baseNameToken, csc);
			// The English display name is also indexed, so a monster can be found by its in-game
			// name.
			Add(Language.GetString(body.baseNameToken, "en"), csc);
		}
	}

	static void Add(string key, CharacterSpawnCard csc) { if (!string.IsNullOrEmpty(key) && !index.ContainsKey(key)) index.Add(key, csc); }

	/// <summary>
	/// A cost of 79 gives BasicMonsters, 80 to 399 gives Minibosses, and 400 or more gives
	/// Champions.
	/// </summary>
	public static DirectorAPI.MonsterCategory CategoryFromCost(SpawnCard csc) =>
		csc.directorCreditCost < 80 ? DirectorAPI.MonsterCategory.BasicMonsters :
		csc.directorCreditCost < 400 ? DirectorAPI.MonsterCategory.Minibosses : DirectorAPI.MonsterCategory.Champions;
}

public class FamilyMember {

	public Func<CharacterSpawnCard> spawnCard;
	public string label;
	public DirectorAPI.MonsterCategory? category;
	public DirectorCore.MonsterSpawnDistance spawnDistance = DirectorCore.MonsterSpawnDistance.Standard;
	public bool preventOverhead;
	public int minimumStageCompletions;

	/// <summary>
	/// The card is loaded on the first call and kept in the captured variable for later calls.
	/// </summary>
	public static FamilyMember Vanilla(string path, DirectorAPI.MonsterCategory? category = null) { CharacterSpawnCard csc = null; return new FamilyMember { spawnCard = () => csc ?? (csc = Main.vanilla<CharacterSpawnCard>(path, "asset")), label = path, category = category }; }
	/// <summary>
	/// At least one name is needed, since the first one becomes the label.
	/// </summary>
	public static FamilyMember Modded(DirectorAPI.MonsterCategory? category, params string[] names) => new FamilyMember { spawnCard = () => MonsterLookup.Find(names), label = names[0], category = category };
	public static FamilyMember FromHolder(DirectorAPI.DirectorCardHolder holder) => new FamilyMember {
		spawnCard = () => holder.Card.spawnCard as CharacterSpawnCard, label = holder.Card.spawnCard ? holder.Card.spawnCard.name : "?", category = holder.MonsterCategory,
		spawnDistance = holder.Card.spawnDistance, preventOverhead = holder.Card.preventOverhead, minimumStageCompletions = holder.Card.minimumStageCompletions };

	// null while the source mod is not installed, so the caller can note it and add nothing.
	public DirectorAPI.DirectorCardHolder Resolve() {
		// The card is fetched again on every call, so a Modded member repeats its lookup each
		// time.
		CharacterSpawnCard csc = spawnCard();
		if (!csc) return null;
		return new DirectorAPI.DirectorCardHolder {
			Card = new DirectorCard { spawnCard = csc, selectionWeight = 1, spawnDistance = spawnDistance, preventOverhead = preventOverhead, minimumStageCompletions = minimumStageCompletions },
			MonsterCategory = category ?? MonsterLookup.CategoryFromCost(csc) };
	}
}
