/*
 * Builds a catalog of every non-player Character prefab in the loaded scene, keyed by name without
 * regard to case, and stores each creature's biome tier, form eligibility, trophy name and body
 * height. The catalog is built on the first query made after ZNetScene exists and is kept until
 * Invalidate clears it, so the next query rebuilds it. PickForm groups a player's pool into
 * families by stripping variant suffixes, weights each family by tier, and then chooses one member
 * of the chosen family. Eligibility provides separate checks for which creatures can be targeted
 * and which can serve as a form for each staff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>
    /// One catalog entry per creature prefab. TierSource is "config", "vanilla", "spawns", "health"
    /// or "unknown". FormBlockReason stays null when the creature is form-eligible, and TrophyToken
    /// is null when the creature drops no trophy.
    /// </summary>
    internal sealed class CreatureInfo
    {
        public string Name; // prefab name
        public int Tier;
        public string TierSource;
        public bool FormEligible;
        public string FormBlockReason;
        public string TrophyToken;
        public float Height;
        public GameObject Prefab;
        public Character Char;
    }

    // Catalog of spawnable creatures with biome tiers. Tier sources in order:
    // explicit config override > known vanilla table > spawn-table scan > health
    // heuristic. Needs a live world (scene prefabs + spawn data), built lazily.
    internal static class CreatureCatalog
    {
        // Vanilla overworld tiers; modded/custom creatures resolve via spawn
        // scan and mods can override in config.
        private static readonly Dictionary<string, int> VanillaTiers =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                {"Boar", 1}, {"Deer", 1}, {"Neck", 1}, {"Greyling", 1},
                {"Greydwarf", 2}, {"Greydwarf_Elite", 2}, {"Greydwarf_Shaman", 2},
                {"Troll", 2}, {"Skeleton", 2}, {"Skeleton_NoArcher", 2},
                {"Skeleton_Poison", 2}, {"Ghost", 2}, {"Bjorn", 2},
                {"Draugr", 3}, {"Draugr_Elite", 3}, {"Draugr_Ranged", 3}, {"Blob", 3},
                {"BlobElite", 3}, {"Leech", 3}, {"Surtling", 3},
                {"Wraith", 3}, {"Abomination", 3},
                {"Wolf", 4}, {"Hatchling", 4}, {"Fenring", 4}, {"Fenring_Cultist", 4},
                {"StoneGolem", 4}, {"Ulv", 4}, {"Bat", 4},
                {"Goblin", 5}, {"GoblinArcher", 5}, {"GoblinBrute", 5}, {"GoblinShaman", 5},
                {"Lox", 5}, {"Deathsquito", 5}, {"BlobTar", 5}, {"Unbjorn", 5},
                {"Seeker", 6}, {"SeekerBrute", 6}, {"SeekerBrood", 6}, {"Tick", 6},
                {"Gjall", 6}, {"Hare", 6}, {"Dverger", 6}, {"DvergerMage", 6},
                {"DvergerMageFire", 6}, {"DvergerMageIce", 6}, {"DvergerMageSupport", 6},
                {"Charred_Melee", 7}, {"Charred_Archer", 7}, {"Charred_Twitcher", 7}, {"Charred_Mage", 7},
                {"Morgen", 7}, {"Asksvin", 7}, {"Volture", 7}, {"FallenValkyrie", 7},
                {"BlobLava", 7}, {"DvergerAshlands", 7},
                {"JotunWarrior", 8}, {"JotunWarriorDualWield", 8}, {"JotunWitch", 8},
                {"Elaking", 8}, {"ElakingMole", 8}, {"ElakingLantern", 8}, {"Frysling", 8},
                {"BlobFrost", 8}, {"FrostWisp", 8}, {"GoblinDeepNorth", 8}, {"DvergerDeepNorth", 8},
                {"Barka", 8}, {"Moose", 8}, {"Seal", 8}, {"ShadowPerson", 8},
                {"Skeleton_DeepNorth", 8}, {"TrollFrost", 8}, {"Greydwarf_Frozen", 8}, {"Greydwarf_Shaman_Frozen", 8},
            };

        /// <summary>
        /// A null value means the catalog is not built. Keys ignore case, and if two prefabs share
        /// a name the later one replaces the earlier.
        /// </summary>
        private static Dictionary<string, CreatureInfo> _byName;

        /// <summary>
        /// The next EnsureBuilt call after this rebuilds the catalog from the current scene.
        /// </summary>
        public static void Invalidate() => _byName = null;

        /// <summary>
        /// Once built, this keeps returning true until Invalidate, even if ZNetScene goes away.
        /// </summary>
        public static bool EnsureBuilt()
        {
            if (_byName != null) return true;
            if (ZNetScene.instance == null) return false; // not in a world yet
            Build();
            return true;
        }

        /// <summary>
        /// Returns null for an empty name, before a world is loaded, or for a name that is not a
        /// Character prefab.
        /// </summary>
        public static CreatureInfo Get(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || !EnsureBuilt()) return null;
            _byName.TryGetValue(prefab, out CreatureInfo i);
            return i;
        }

        /// <summary>
        /// Before a world loads this yields nothing instead of throwing.
        /// </summary>
        public static IEnumerable<CreatureInfo> All => EnsureBuilt() ? _byName.Values : Enumerable.Empty<CreatureInfo>();

        /// <summary>
        /// Unknown or empty names fall back to the configured unknown tier instead of 0.
        /// </summary>
        public static int TierOf(string prefab) => Get(prefab)?.Tier ?? Cfg.UnknownTier.Value;

        private static void Build()
        {
            _byName = new Dictionary<string, CreatureInfo>(StringComparer.OrdinalIgnoreCase);
            // The spawn scan runs before the prefab loop so that ResolveTier can consult it for
            // every creature.
            Dictionary<string, int> spawnTiers = ScanSpawnTables();

            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                Character ch = go.GetComponent<Character>();
                // Skips prefabs without a Character component and skips the player prefab itself.
                if (ch == null || go.GetComponent<Player>() != null) continue;

                CreatureInfo info = new CreatureInfo
                {
                    Name = go.name,
                    Prefab = go,
                    Char = ch,
                    Height = BodyHeight(go),
                };

                ResolveTier(info, ch, spawnTiers);
                info.FormEligible = Eligibility.IsFormEligible(go, ch, out info.FormBlockReason);
                info.TrophyToken = FindTrophy(go);

                _byName[go.name] = info;
            }

            // With verbose logging on, dumps the whole catalog sorted by tier and then by name,
            // with each creature's tier source and any form block reason.
            if (Cfg.Verbose.Value)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Creature catalog ({_byName.Count} creatures):");
                foreach (CreatureInfo i in _byName.Values.OrderBy(x => x.Tier).ThenBy(x => x.Name))
                    sb.AppendLine($"  T{i.Tier} {i.Name,-32} tier from {i.TierSource,-10} form={(i.FormEligible ? "yes" : "no (" + i.FormBlockReason + ")")}");
                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        /// <summary>
        /// Height is used to cap form size. A capsule gives the exact body height, or the diameter
        /// if that is larger, both times the prefab's Y scale; another collider's world bounds
        /// carry the scale already.
        /// </summary>
        private static float BodyHeight(GameObject go)
        {
            float scale = go.transform.localScale.y;
            CapsuleCollider cap = go.GetComponent<CapsuleCollider>();
            // Example: height 1.8, radius 0.5 and Y scale 1.2 give Max(1.8, 1.0) × 1.2 = 2.16.
            if (cap != null) return Mathf.Max(cap.height, cap.radius * 2f) * scale;
            Collider c = go.GetComponentInChildren<Collider>(true);
            // Takes the first collider found among the children, including inactive ones; with no
            // collider at all the height defaults to 1.
            return c != null ? c.bounds.size.y : 1f;
        }

        // Creature that drops the given trophy; the family root wins over its variants.
        public static string CreatureForTrophy(string trophyToken)
        {
            // Compares tokens with ==, so matching is case-sensitive, unlike lookups by prefab
            // name.
            if (string.IsNullOrEmpty(trophyToken) || !EnsureBuilt()) return null;
            List<CreatureInfo> matches = _byName.Values.Where(i => i.TrophyToken == trophyToken).ToList();
            if (matches.Count == 0) return null;
            // A root is a creature whose Family result equals its own name. Without one, the first
            // match in dictionary order is used.
            CreatureInfo root = matches.FirstOrDefault(i => string.Equals(Family(i.Name), i.Name, StringComparison.OrdinalIgnoreCase));
            return (root ?? matches[0]).Name;
        }

        // tier = easiest biome a spawn entry of this prefab appears in (lowest number wins)
        private static Dictionary<string, int> ScanSpawnTables()
        {
            // Resources.FindObjectsOfTypeAll also returns loaded assets that are not active in the
            // scene, so every spawn list in memory is read.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (SpawnSystemList l in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                {
                    if (l == null || l.m_spawners == null) continue;
                    foreach (SpawnSystem.SpawnData s in l.m_spawners)
                    {
                        if (s == null || s.m_prefab == null) continue;
                        int t = TierFromBiome(s.m_biome);
                        if (t <= 0) continue;
                        string name = s.m_prefab.name;
                        // Keeps the lowest tier seen for each prefab. Example: an entry in Swamp
                        // (3) followed by one in Meadows (1) leaves 1.
                        if (!result.TryGetValue(name, out int cur) || t < cur) result[name] = t;
                    }
                }
            }
            catch (Exception e)
            {
                // Entries collected before the exception are kept; only prefabs not yet seen fall
                // through to the later tier sources.
                Plugin.Log.LogWarning("Spawn table scan failed, falling back to health tiers: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Flags are tested from easiest to hardest biome, so a mask covering several biomes maps
        /// to the easiest one. A mask with none of these eight biomes returns 0, and the scan skips
        /// that entry.
        /// </summary>
        private static int TierFromBiome(Heightmap.Biome b)
        {
            if ((b & Heightmap.Biome.Meadows) != 0) return 1;
            if ((b & Heightmap.Biome.BlackForest) != 0) return 2;
            if ((b & Heightmap.Biome.Swamp) != 0) return 3;
            if ((b & Heightmap.Biome.Mountain) != 0) return 4;
            if ((b & Heightmap.Biome.Plains) != 0) return 5;
            if ((b & Heightmap.Biome.Mistlands) != 0) return 6;
            if ((b & Heightmap.Biome.AshLands) != 0) return 7;
            if ((b & Heightmap.Biome.DeepNorth) != 0) return 8;
            return 0;
        }

        /// <summary>
        /// The first source that knows the name wins: config override, then the built-in table,
        /// then the spawn scan, then max health.
        /// </summary>
        private static void ResolveTier(CreatureInfo info, Character ch, Dictionary<string, int> spawnTiers)
        {
            if (Cfg.TryTierOverride(info.Name, out int t)) { info.Tier = t; info.TierSource = "config"; return; }
            if (VanillaTiers.TryGetValue(info.Name, out t)) { info.Tier = t; info.TierSource = "vanilla"; return; }
            if (spawnTiers.TryGetValue(info.Name, out t)) { info.Tier = t; info.TierSource = "spawns"; return; }

            // Mod creature that the spawn scan missed: rank by max health.
            float hp = ch.m_health;
            if (hp <= 0f) { info.Tier = Cfg.UnknownTier.Value; info.TierSource = "unknown"; return; }
            // Health bands are ≤40, ≤150, ≤400, ≤800, ≤1500 and ≤3000 for tiers 1 to 6, and 7
            // above that. Example: 500 health gives tier 4.
            info.Tier = hp <= 40 ? 1 : hp <= 150 ? 2 : hp <= 400 ? 3 : hp <= 800 ? 4 : hp <= 1500 ? 5 : hp <= 3000 ? 6 : 7;
            info.TierSource = "health";
        }

        // Trophies double as "known" forms.
        private static string FindTrophy(GameObject go)
        {
            // Returns the shared item name of the first drop whose prefab is a Trophy-type item,
            // and ignores every later drop.
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            if (cd == null || cd.m_drops == null) return null;
            foreach (CharacterDrop.Drop d in cd.m_drops)
            {
                ItemDrop id = d?.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                if (id != null && id.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    return id.m_itemData.m_shared.m_name;
            }
            return null;
        }

        // "Greydwarf_Shaman_Frozen" -> "Greydwarf". Used to group color/appearance
        // variants so infinite shuffle can't bounce between palette swaps.
        public static string Family(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return prefab;
            // The first segment is always kept. Any later segment found in the configured variant
            // suffix set is dropped, wherever it sits, and the rest are joined again with
            // underscores.
            var parts = prefab.Split('_').Where((part, i) => i == 0 || !Cfg.VariantSuffixSet.Contains(part));
            return string.Join("_", parts);
        }

        // Picks a random form from the pool, never the original creature's family
        // nor the current one. The pick is tier-weighted per family, using the
        // lowest tier among the family's members, so many variants of one creature
        // don't outweigh the rest of the pool.
        public static string PickForm(IEnumerable<string> pool, string targetOriginal, string targetCurrent)
        {
            // The original creature's tier decides which pool families count as higher tier, and
            // both its family and its current family are left out.
            int baseTier = TierOf(targetOriginal);
            string baseFamily = Family(targetOriginal);
            string currentFamily = Family(targetCurrent);

            var families = new Dictionary<string, List<CreatureInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (string pf in pool)
            {
                CreatureInfo i = Get(pf);
                // Pool names missing from the catalog or blocked as forms are dropped before
                // grouping.
                if (i == null || !i.FormEligible) continue;
                string fam = Family(i.Name);
                if (string.Equals(fam, baseFamily, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(fam, currentFamily, StringComparison.OrdinalIgnoreCase)) continue;
                if (!families.TryGetValue(fam, out List<CreatureInfo> members)) families[fam] = members = new List<CreatureInfo>();
                members.Add(i);
            }

            var picks = new List<KeyValuePair<string, float>>();
            float total = 0f;
            foreach (KeyValuePair<string, List<CreatureInfo>> fam in families)
            {
                int famTier = fam.Value.Min(i => i.Tier);
                float w = Cfg.TierWeight(famTier);
                // The multiplier applies only to families strictly above the original creature's
                // tier.
                if (famTier > baseTier) w *= Cfg.HigherTierMultiplier.Value;
                if (w <= 0f) continue; // zero-weight tier is the config's way to exclude a tier
                picks.Add(new KeyValuePair<string, float>(fam.Key, w));
                total += w;
            }
            // Returns null when no eligible family with positive weight remains.
            if (picks.Count == 0) return null;

            // Starts with the last family as the default, so a roll that float rounding leaves
            // just above zero still picks something.
            string chosenFamily = picks[picks.Count - 1].Key;
            // Example: weights 1 and 3 give a total of 4. A roll of 2.5 drops to 1.5 after the
            // first family and to −1.5 after the second, so the second family is chosen.
            float roll = UnityEngine.Random.Range(0f, total);
            foreach (KeyValuePair<string, float> p in picks)
            {
                roll -= p.Value;
                if (roll <= 0f) { chosenFamily = p.Key; break; }
            }

            return PickVariant(chosenFamily, families[chosenFamily]);
        }

        // The family's root prefab is taken when it is among the members; otherwise
        // a random member is picked. Sleeping variants are left out of that pick
        // unless they are the only remaining option in the family.
        private static string PickVariant(string family, List<CreatureInfo> members)
        {
            // A root is a member whose name equals the family key exactly, ignoring case.
            CreatureInfo root = members.FirstOrDefault(m => string.Equals(m.Name, family, StringComparison.OrdinalIgnoreCase));
            if (root != null)
                return root.Name;

            // Names containing "sleeping" are left out unless they contain "nonsleeping", so a
            // name like "Foo_NonSleeping" stays in.
            var awake = members.Where(m =>
                m.Name.IndexOf("sleeping", StringComparison.OrdinalIgnoreCase) < 0
                || m.Name.IndexOf("nonsleeping", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            List<CreatureInfo> candidates = awake.Count > 0 ? awake : members;
            // The integer Random.Range excludes its maximum, so the index always falls within the
            // list.
            return candidates[UnityEngine.Random.Range(0, candidates.Count)].Name;
        }
    }

    internal static class Eligibility
    {
        /// <summary>
        /// Read through reflection at the "starts tame" check. If the field is not found this is
        /// null, and the ?. check skips it.
        /// </summary>
        private static readonly FieldInfo StartsTamedField = AccessTools.Field(typeof(Character), "m_tamed");

        public static bool IsValidTarget(Character c)
        {
            return IsValidTarget(c, out _);
        }

        /// <summary>
        /// Checks run in order, and reason names the first one that fails. Live state (dead, tamed,
        /// network view) is checked before the config exclusions.
        /// </summary>
        public static bool IsValidTarget(Character c, out string reason)
        {
            reason = null;
            if (c == null) { reason = "null"; return false; }
            if (c is Player) { reason = "player"; return false; }
            if (c.IsDead()) { reason = "dead"; return false; }
            if (c.IsTamed()) { reason = "tamed"; return false; }
            if (c.IsBoss()) { reason = "boss"; return false; }
            if (c.m_faction == Character.Faction.Players) { reason = "friendly/summon"; return false; }
            if (c.GetComponent<CharacterTimedDestruction>() != null) { reason = "timed summon"; return false; }
            ZNetView view = Access.NView(c);
            if (view == null || !view.IsValid()) { reason = "no network view"; return false; }
            string current = Polymorph.CurrentPrefabName(c);
            // Both the creature's original prefab name (or its current name when none is recorded)
            // and its current name are checked, so excluding either one blocks the target.
            if (Cfg.IsExcludedTarget(Polymorph.GetOriginalPrefabName(c) ?? current) || Cfg.IsExcludedTarget(current))
            { reason = "excluded in config"; return false; }
            if (Cfg.ExcludeWaterCreatures.Value && IsWaterOnly(c.gameObject)) { reason = "water creature"; return false; }
            return true;
        }

        /// <summary>
        /// Unlike IsFormEligible, this always refuses flyers and water creatures, caps size at the
        /// configured height, and needs an Animator somewhere in the prefab.
        /// </summary>
        public static bool IsEmberFormEligible(string prefab, out string reason)
        {
            CreatureInfo info = CreatureCatalog.Get(prefab);
            if (info == null) { reason = "unknown creature"; return false; }
            GameObject go = info.Prefab;
            Character ch = info.Char;
            if (ch.m_boss) { reason = "boss"; return false; }
            if (ch.m_faction == Character.Faction.Players) { reason = "summon"; return false; }
            if (go.GetComponent<BaseAI>() == null) { reason = "no AI"; return false; }
            if (go.GetComponent<Growup>() != null) { reason = "baby"; return false; }
            if (go.GetComponent<CharacterTimedDestruction>() != null) { reason = "summon"; return false; }
            if (ch.m_flying) { reason = "flyer"; return false; }
            if (IsWaterOnly(go)) { reason = "water creature"; return false; }
            if (go.GetComponentInChildren<Animator>(true) == null) { reason = "no visual"; return false; }
            if (info.Height > Cfg.HenMaxFormHeight.Value) { reason = $"too big ({info.Height:0.#}m)"; return false; }
            if (Cfg.IsEmberExcluded(info.Name)) { reason = "excluded in config"; return false; }
            reason = null;
            return true;
        }

        /// <summary>
        /// The Masquerade check, by its own settings: a boss only when MaskAllowBosses, a flyer
        /// refused when MaskExcludeFlyers, and no height cap, because the disguise shrinks a big
        /// body instead. The viking's own shape is accepted here; both cast paths refuse it
        /// themselves.
        /// </summary>
        public static bool IsMaskFormEligible(string prefab, out string reason)
        {
            reason = null;
            // The viking form is accepted before the catalog lookup and every other check.
            if (prefab == MaskStaff.VikingForm) return true;
            CreatureInfo info = CreatureCatalog.Get(prefab);
            if (info == null) { reason = "unknown creature"; return false; }
            GameObject go = info.Prefab;
            Character ch = info.Char;
            if (ch.m_boss && !Cfg.MaskAllowBosses.Value) { reason = "boss"; return false; }
            if (ch.m_faction == Character.Faction.Players) { reason = "summon"; return false; }
            if (go.GetComponent<Growup>() != null) { reason = "baby"; return false; }
            if (go.GetComponent<CharacterTimedDestruction>() != null) { reason = "summon"; return false; }
            if (ch.m_flying && Cfg.MaskExcludeFlyers.Value) { reason = "flyer"; return false; }
            if (IsWaterOnly(go)) { reason = "water creature"; return false; }
            if (go.GetComponentInChildren<Animator>(true) == null) { reason = "no visual"; return false; }
            if (Cfg.IsMaskExcluded(info.Name)) { reason = "excluded in config"; return false; }
            return true;
        }

        /// <summary>
        /// Run once per prefab during Build, and the result is stored in FormEligible. Flyers and
        /// water creatures are refused only when their config switches are on.
        /// </summary>
        public static bool IsFormEligible(GameObject go, Character ch, out string reason)
        {
            reason = null;
            if (ch.m_boss) { reason = "boss"; return false; }
            if (ch.m_faction == Character.Faction.Players) { reason = "friendly"; return false; }
            if (go.GetComponent<BaseAI>() == null) { reason = "no AI"; return false; }
            if (go.GetComponent<Growup>() != null) { reason = "baby"; return false; }
            Tameable tame = go.GetComponent<Tameable>();
            // && binds tighter than ||, so the check fails if the Tameable starts tamed or if the
            // reflected m_tamed field on the prefab's Character is true.
            if (tame != null && tame.m_startsTamed || (StartsTamedField?.GetValue(ch) is bool tamed && tamed)) { reason = "starts tame"; return false; }
            if (go.GetComponent<CharacterTimedDestruction>() != null) { reason = "timed summon"; return false; }
            if (Cfg.ExcludeFlyingForms.Value && ch.m_flying) { reason = "flying"; return false; }
            if (Cfg.ExcludeWaterCreatures.Value && IsWaterOnly(go)) { reason = "water"; return false; }
            if (Cfg.IsExcludedForm(go.name)) { reason = "config"; return false; }
            return true;
        }

        // Water creatures keep MonsterAI.m_avoidLand set.
        public static bool IsWaterOnly(GameObject go)
        {
            // Prefabs without MonsterAI never count as water-only.
            MonsterAI mai = go.GetComponent<MonsterAI>();
            return mai != null && mai.m_avoidLand;
        }
    }
}
