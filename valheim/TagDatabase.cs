/*
 * Builds tag sets for item prefabs from three inputs: the item's own type data, a user-editable
 * tag file, and a scan of game prefabs that records which items drop from creatures, pickables,
 * rocks and trees. Init must run first so that the file tags exist. After that, GetDefaultTags
 * lazily builds and caches a tag set for every ObjectDB item once both ObjectDB and ZNetScene are
 * ready. Invalidate drops the cached sets so the next query rebuilds them, and ReloadFile rereads
 * the file first. All tag and prefab comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace StorageNetwork
{
	internal static class TagDatabase
	{
		private static string _filePath;

		/// <summary>
		/// Maps a prefab name to every tag the file lists it under. LoadFile replaces this whole
		/// map on each load.
		/// </summary>
		private static Dictionary<string, HashSet<string>> _fileTags;

		/// <summary>
		/// Stays null until EnsureBuilt succeeds, and null is what marks the defaults as not yet
		/// built.
		/// </summary>
		private static Dictionary<string, HashSet<string>> _defaults;

		/// <summary>
		/// An empty list counts as unbuilt, so AllItems retries the ObjectDB scan instead of
		/// caching an empty result.
		/// </summary>
		private static List<ItemDrop> _allItems;

		/// <summary>
		/// Each line has the form "Tag: Prefab, Prefab". This text is written only when no tag file
		/// exists yet.
		/// </summary>
		private const string DefaultFileContents = "# Storage Network - extra default tags\n# Format:   Tag: PrefabName, PrefabName, ...\n# A prefab can appear under several tags. Lines starting with # are ignored.\n# Biome tags (Meadows, BlackForest, Swamp, Mountain, Plains, Ocean, Mistlands, Ashlands, DeepNorth)\n# are combined with each item's category, e.g. Plains + MobDrop => PlainsMobDrop, Plains + Food => PlainsFood.\n# Item categories are detected automatically: Material, Food, Potion, Weapon, Armor, Shield, Ammo, Trophy,\n# Tool, Utility, Fish, plus MobDrop / Harvest / Mined / TreeDrop based on where the item comes from.\n# Edit freely; delete this file to regenerate it. Changes apply after restarting the game.\n\nMeadows: Wood, Stone, Flint, Resin, LeatherScraps, DeerHide, RawMeat, DeerMeat, NeckTail, Raspberry, Mushroom, Dandelion, HardAntler, Feathers, Honey, QueenBee, BeechSeeds, TrophyDeer, TrophyBoar, TrophyNeck, TrophyEikthyr, CookedMeat, CookedDeerMeat, NeckTailGrilled\nBlackForest: FineWood, RoundLog, CopperOre, TinOre, Copper, Tin, Bronze, Blueberries, Carrot, CarrotSeeds, Thistle, BoneFragments, TrollHide, GreydwarfEye, SurtlingCore, AncientSeed, PineCone, FirCone, BirchSeeds, MushroomYellow, CryptKey, TrophyGreydwarf, TrophyGreydwarfBrute, TrophyGreydwarfShaman, TrophyFrostTroll, TrophySkeleton, TrophyTheElder, CarrotSoup\nSwamp: IronScrap, Iron, ElderBark, Guck, Bloodbag, Entrails, Ooze, Chain, Turnip, TurnipSeeds, WitheredBone, Root, TrophyDraugr, TrophyDraugrElite, TrophyBlob, TrophyLeech, TrophySkeletonPoison, TrophyWraith, TrophyAbomination, TrophyBonemass, Sausages, TurnipStew, BlackSoup\nMountain: SilverOre, Silver, Obsidian, WolfPelt, WolfFang, WolfClaw, WolfMeat, FreezeGland, Crystal, Onion, OnionSeeds, DragonEgg, DragonTear, TrophyWolf, TrophyHatchling, TrophyCultist, TrophySGolem, TrophyFenring, TrophyUlv, TrophyDragonQueen, CookedWolfMeat, OnionSoup, Eyescream\nPlains: BlackMetalScrap, BlackMetal, Barley, BarleyFlour, Flax, LinenThread, Cloudberry, LoxPelt, LoxMeat, Needle, Tar, GoblinTotem, TrophyLox, TrophyGoblin, TrophyGoblinBrute, TrophyGoblinShaman, TrophyDeathsquito, TrophyGrowth, TrophyGoblinKing, CookedLoxMeat, Bread, FishWraps, LoxPie, BloodPudding\nOcean: Chitin, SerpentMeat, SerpentScale, TrophySerpent, SerpentMeatCooked, SerpentStew\nMistlands: YggdrasilWood, Sap, BlackMarble, BlackCore, Eitr, Softtissue, Carapace, Mandible, GiantBloodSack, Bilebag, BugMeat, HareMeat, ScaleHide, RoyalJelly, MushroomJotunPuffs, MushroomMagecap, Wisp, JuteRed, DvergrNeedle, TrophySeeker, TrophySeekerBrute, TrophyGjall, TrophyHare, TrophyTick, TrophyDvergr, TrophySeekerQueen, CookedBugMeat, CookedHareMeat, MisthareSupreme, Salad, MushroomOmelette, MeatPlatter, HoneyGlazedChicken, MagicallyStuffedShroom, YggdrasilPorridge, SeekerAspic\nAshlands: Blackwood, FlametalOreNew, FlametalNew, Grausten, CelestialFeather, AskHide, AskBladder, CharcoalResin, CharredCogwheel, MorgenSinew, MorgenHeart, MoltenCore, Vineberry, VineberrySeeds, VoltureEgg, VoltureMeat, AsksvinMeat, BoneMawSerpentMeat, ProustitePowder, SulfurStone, Fiddleheadfern, SmokePuff, TrophyAsksvin, TrophyCharredArcher, TrophyCharredMage, TrophyCharredMelee, TrophyFallenValkyrie, TrophyMorgen, TrophyVolture, TrophyFader\n\nOre: CopperOre, TinOre, IronScrap, SilverOre, BlackMetalScrap, FlametalOreNew, CopperScrap\nBar: Copper, Tin, Bronze, Iron, Silver, BlackMetal, FlametalNew\nSeed: CarrotSeeds, TurnipSeeds, OnionSeeds, BeechSeeds, BirchSeeds, PineCone, FirCone, Acorn, VineberrySeeds, Barley, Flax\nFuel: Wood, Coal, Resin, FineWood, RoundLog\n";

		/// <summary>
		/// Any file tag found in this list is treated as a biome, and ComputeTags combines biomes
		/// with categories instead of keeping them as plain tags only.
		/// </summary>
		private static readonly string[] Biomes = new string[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Ocean", "Mistlands", "Ashlands", "DeepNorth" };

		internal static HashSet<string> NewSet()
		{
			// Every tag set uses this comparer, so "wood" and "Wood" are one entry.
			return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		internal static void Init(string filePath)
		{
			_filePath = filePath;
			// The default file is written only when none exists, so user edits survive. A failed
			// write is logged, and LoadFile then finds no file and leaves the map empty.
			if (!File.Exists(_filePath))
			{
				try
				{
					File.WriteAllText(_filePath, DefaultFileContents);
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning("Could not write default tag file: " + ex.Message);
				}
			}
			LoadFile();
		}

		internal static void Invalidate()
		{
			// Only the derived caches are cleared; the file tags are kept.
			_defaults = null;
			_allItems = null;
		}

		internal static void ReloadFile()
		{
			// Rereads the file and then drops the caches, so the next EnsureBuilt uses the new
			// file tags.
			LoadFile();
			Invalidate();
		}

		private static void LoadFile()
		{
			// The map is recreated on every call, so a missing file gives an empty map rather than
			// stale entries.
			_fileTags = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			if (_filePath == null || !File.Exists(_filePath))
			{
				return;
			}
			string[] lines = File.ReadAllLines(_filePath);
			foreach (string rawLine in lines)
			{
				string line = rawLine;
				// Everything after the first '#' is dropped, so a comment can trail an entry.
				// Example: "Ore: TinOre # x" becomes "Ore: TinOre ".
				int commentIndex = line.IndexOf('#');
				if (commentIndex >= 0)
				{
					line = line.Substring(0, commentIndex);
				}
				int colonIndex = line.IndexOf(':');
				// Skips lines with no colon, and lines whose colon comes first, since those have
				// no tag name.
				if (colonIndex <= 0)
				{
					continue;
				}
				string tag = Sanitize(line.Substring(0, colonIndex));
				if (tag.Length == 0)
				{
					continue;
				}
				// Inverts each tag-to-prefabs line into prefab-to-tags entries. Example: "Fuel:
				// Wood, Coal" adds Fuel to both Wood and Coal. Prefab names are trimmed but not
				// sanitized.
				string[] entries = line.Substring(colonIndex + 1).Split(',');
				foreach (string entry in entries)
				{
					string prefab = entry.Trim();
					if (prefab.Length != 0)
					{
						if (!_fileTags.TryGetValue(prefab, out var set))
						{
							set = _fileTags[prefab] = NewSet();
						}
						set.Add(tag);
					}
				}
			}
		}

		/// <summary>
		/// Sanitize removes separator characters and line breaks, then trims. A null input gives an
		/// empty string. Example: " Ore|Bar " gives "OreBar".
		/// </summary>
		internal static string Sanitize(string tag)
		{
			if (tag == null)
			{
				return "";
			}
			StringBuilder stringBuilder = new StringBuilder(tag.Length);
			foreach (char c in tag)
			{
				switch (c)
				{
				case ',':
				case ';':
				case '=':
				case '|':
				case '\n':
				case '\r':
					continue;
				}
				stringBuilder.Append(c);
			}
			return stringBuilder.ToString().Trim();
		}

		internal static List<string> ParseList(string csv)
		{
			List<string> list = new List<string>();
			if (string.IsNullOrEmpty(csv))
			{
				return list;
			}
			// ParseList keeps input order and the first spelling among case-insensitive
			// duplicates. Example: "Ore, ore, ,Bar" gives ["Ore", "Bar"].
			HashSet<string> seen = NewSet();
			foreach (string tag in csv.Split(','))
			{
				string clean = Sanitize(tag);
				if (clean.Length > 0 && seen.Add(clean))
				{
					list.Add(clean);
				}
			}
			return list;
		}

		internal static string JoinList(IEnumerable<string> tags)
		{
			// Sanitizes and de-duplicates the same way ParseList does, so its output parses back
			// to the same entries.
			return string.Join(",", tags.Select(Sanitize).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
		}

		internal static string PrefabName(ItemDrop.ItemData item)
		{
			if (item == null)
			{
				return "";
			}
			// Uses the drop prefab's name when one is set, and falls back to the shared item name
			// otherwise.
			if (item.m_dropPrefab != null)
			{
				return item.m_dropPrefab.name;
			}
			return item.m_shared.m_name;
		}

		internal static string DisplayName(ItemDrop.ItemData item)
		{
			if (item == null)
			{
				return "";
			}
			// When no localization instance exists, the raw shared name is returned untranslated.
			if (Localization.instance == null)
			{
				return item.m_shared.m_name;
			}
			return Localization.instance.Localize(item.m_shared.m_name);
		}

		internal static List<ItemDrop> AllItems()
		{
			// Only a non-empty cache is reused, so a call made before ObjectDB loads does not lock
			// in an empty list.
			if (_allItems != null && _allItems.Count > 0)
			{
				return _allItems;
			}
			_allItems = new List<ItemDrop>();
			if (ObjectDB.instance == null)
			{
				return _allItems;
			}
			foreach (GameObject prefab in ObjectDB.instance.m_items)
			{
				if (prefab != null)
				{
					ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
					// Keeps only items that have item data and shared data, since ComputeTags
					// reads both.
					if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
					{
						_allItems.Add(itemDrop);
					}
				}
			}
			return _allItems;
		}

		internal static ItemDrop.ItemData FindItemData(string prefab)
		{
			if (ObjectDB.instance == null)
			{
				return null;
			}
			GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
			ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
			if (itemDrop == null)
			{
				return null;
			}
			return itemDrop.m_itemData;
		}

		internal static HashSet<string> GetDefaultTags(string prefab)
		{
			EnsureBuilt();
			// If the defaults are not built, or the prefab is not an ObjectDB item, the tags are
			// computed on the spot without source data, so MobDrop, Harvest, Mined and TreeDrop
			// never appear in them. This result is not cached.
			if (_defaults != null && _defaults.TryGetValue(prefab, out var value))
			{
				return value;
			}
			return ComputeTags(prefab, FindItemData(prefab), null);
		}

		private static void EnsureBuilt()
		{
			if (_defaults != null)
			{
				return;
			}
			// The build waits until ObjectDB has items and ZNetScene exists, because the source
			// scan reads ZNetScene. Until then _defaults stays null and each query retries the
			// build.
			if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0 || ZNetScene.instance == null)
			{
				return;
			}
			Dictionary<string, HashSet<string>> sources = ScanSources();
			Dictionary<string, HashSet<string>> defaults = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (ItemDrop item in AllItems())
			{
				string name = item.gameObject.name;
				// Entries are keyed by the item's GameObject name, which is the same name that
				// file tags and sources are looked up by.
				defaults[name] = ComputeTags(name, item.m_itemData, sources);
			}
			_defaults = defaults;
			Plugin.Log.LogInfo($"Built default tags for {defaults.Count} items");
		}

		private static Dictionary<string, HashSet<string>> ScanSources()
		{
			Dictionary<string, HashSet<string>> sources = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			// Any exception ends the scan, but the sources gathered before it are kept.
			try
			{
				foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
				{
					if (prefab == null)
					{
						continue;
					}
					CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
					if (characterDrop != null && characterDrop.m_drops != null)
					{
						foreach (CharacterDrop.Drop drop in characterDrop.m_drops)
						{
							Add(drop.m_prefab, "MobDrop");
						}
					}
					Pickable pickable = prefab.GetComponent<Pickable>();
					if (pickable != null)
					{
						Add(pickable.m_itemPrefab, "Harvest");
					}
					MineRock mineRock = prefab.GetComponent<MineRock>();
					if (mineRock != null)
					{
						AddTable(mineRock.m_dropItems, "Mined");
					}
					MineRock5 mineRock5 = prefab.GetComponent<MineRock5>();
					if (mineRock5 != null)
					{
						AddTable(mineRock5.m_dropItems, "Mined");
					}
					TreeLog treeLog = prefab.GetComponent<TreeLog>();
					if (treeLog != null)
					{
						AddTable(treeLog.m_dropWhenDestroyed, "TreeDrop");
					}
					TreeBase treeBase = prefab.GetComponent<TreeBase>();
					if (treeBase != null)
					{
						AddTable(treeBase.m_dropWhenDestroyed, "TreeDrop");
					}
				}
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("Source scan failed (default tags will be less detailed): " + ex);
			}
			return sources;
			// Keys each entry by the dropped item's prefab name, which matches the lookup in
			// ComputeTags.
			void Add(GameObject item, string tag)
			{
				if (item != null)
				{
					if (!sources.TryGetValue(item.name, out var value))
					{
						sources[item.name] = value = NewSet();
					}
					value.Add(tag);
				}
			}
			void AddTable(DropTable table, string tag)
			{
				if (table != null && table.m_drops != null)
				{
					foreach (DropTable.DropData drop in table.m_drops)
					{
						Add(drop.m_item, tag);
					}
				}
			}
		}

		private static HashSet<string> ComputeTags(string prefab, ItemDrop.ItemData data, Dictionary<string, HashSet<string>> sources)
		{
			HashSet<string> tags = NewSet();
			HashSet<string> biomes = NewSet();
			HashSet<string> categories = NewSet();
			if (data != null && data.m_shared != null)
			{
				ItemDrop.ItemData.SharedData shared = data.m_shared;
				string itemType = shared.m_itemType.ToString();
				tags.Add(itemType);
				// Switches on the enum's name. Weapons, shields, armor, tools and utility items
				// also get "Equipment". An unlisted type uses its own name as the category.
				switch (itemType)
				{
				case "Material":
					categories.Add("Material");
					break;
				case "Consumable":
					// A consumable with any food or stamina value counts as Food even if it also
					// has a status effect, because that check comes first.
					if (shared.m_food > 0f || shared.m_foodStamina > 0f)
					{
						categories.Add("Food");
					}
					else if (shared.m_consumeStatusEffect != null)
					{
						categories.Add("Potion");
					}
					else
					{
						categories.Add("Consumable");
					}
					break;
				case "OneHandedWeapon":
				case "TwoHandedWeapon":
				case "TwoHandedWeaponLeft":
				case "Bow":
				case "Attach_Atgeir":
					categories.Add("Weapon");
					tags.Add("Equipment");
					break;
				case "Shield":
					categories.Add("Shield");
					tags.Add("Equipment");
					break;
				case "Shoulder":
				case "Helmet":
				case "Chest":
				case "Hands":
				case "Legs":
					categories.Add("Armor");
					tags.Add("Equipment");
					break;
				case "Ammo":
				case "AmmoNonEquipable":
					categories.Add("Ammo");
					break;
				case "Trophy":
					categories.Add("Trophy");
					break;
				case "Torch":
				case "Tool":
					categories.Add("Tool");
					tags.Add("Equipment");
					break;
				case "Utility":
				case "Trinket":
					categories.Add("Utility");
					tags.Add("Equipment");
					break;
				case "Fish":
					categories.Add("Fish");
					break;
				default:
					categories.Add(itemType);
					break;
				}
				if (!shared.m_teleportable)
				{
					tags.Add("NonTeleportable");
				}
			}
			// Biome names are held apart so they can be combined with categories. All other file
			// tags go straight into the result.
			if (_fileTags != null && _fileTags.TryGetValue(prefab, out var fileTags))
			{
				foreach (string tag in fileTags)
				{
					if (Biomes.Contains(tag, StringComparer.OrdinalIgnoreCase))
					{
						biomes.Add(tag);
					}
					else
					{
						tags.Add(tag);
					}
				}
			}
			if (sources != null && sources.TryGetValue(prefab, out var sourceTags))
			{
				foreach (string sourceTag in sourceTags)
				{
					categories.Add(sourceTag);
				}
			}
			// Each biome and each category is added on its own, and every biome-category pair is
			// also added as one joined tag. Example: file tag Plains, source MobDrop and type
			// Material give Plains, Material, MobDrop, PlainsMaterial and PlainsMobDrop.
			tags.UnionWith(biomes);
			tags.UnionWith(categories);
			foreach (string biome in biomes)
			{
				foreach (string category in categories)
				{
					tags.Add(biome + category);
				}
			}
			return tags;
		}
	}
	/// <summary>
	/// An empty component with no members of its own.
	/// </summary>
	internal class NetworkPanelMarker : MonoBehaviour
	{
	}
}
