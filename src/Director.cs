/*
 * Converts between hive astro IDs and star/orbit pairs and implements both rule-driven behaviours.
 * OnStarIndicesGenerated finds the tinder's origin hive, matches it against the shared RuleBook
 * and, when a rule applies, ApplyTarget puts the rule's target star first in the tinder's sorted
 * star list. TryForceLaunch serves the dispatch prefix: for a matching rule with Force set, it
 * locates the tinder's slot, requires a full builder, enforces a per-hive cooldown in ForceClock,
 * picks or creates a landing hive with EnsureHiveInStar and dispatches the tinder. Describe and
 * BuildDump produce the star and hive text used in logs and the dump file.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;

namespace DarkFogDirector
{
    /// <summary>
    /// 巢穴 ID / 星系索引的换算集中点。
    /// 公式：
    ///   (astroId - 1000000 - 1) / 8 == starIndex   // 所在星系下标
    ///   (astroId - 1000000 - 1) % 8 == orbit       // 星系内的落脚轨道
    /// 表格与日志里统一使用「基础 ID」（即 astroId）来表达。
    /// </summary>
    internal static class Director
    {
        internal const int AstroBase = 1000000;     // 基础 ID 底数
        internal const int OrbitsPerStar = 8;       // 每个星系的最大落脚轨道数

        /// <summary>
        /// Example: astro ID 1000019 gives (1000019 - 1000000 - 1) / 8 = 18 / 8 = 2, so star 2, and
        /// ToOrbit gives 18 % 8 = 2; ToAstroId(2, 2) returns 1000000 + 16 + 2 + 1 = 1000019 again.
        /// </summary>
        internal static int ToStarIndex(int hiveAstroId)
        {
            return (hiveAstroId - AstroBase - 1) / OrbitsPerStar;
        }

        internal static int ToOrbit(int hiveAstroId)
        {
            return (hiveAstroId - AstroBase - 1) % OrbitsPerStar;
        }

        internal static int ToAstroId(int starIndex, int orbit)
        {
            return AstroBase + starIndex * OrbitsPerStar + orbit + 1;
        }

        /// <summary>火种刚生成目标清单之后调用：执行星图改写。</summary>
        internal static void OnStarIndicesGenerated(ref DFTinderComponent tinder, SpaceSector sector)
        {
            // Every early return leaves the game's target list exactly as it was generated.
            if (sector == null || sector.galaxy == null) return;
            if (tinder.originHiveAstroId <= 0) return; // 异常情况：火种无始发巢穴

            var origin = sector.GetHiveByAstroId(tinder.originHiveAstroId);
            if (origin == null || origin.starData == null) return;

            Rules.EnsureResolved(sector.galaxy);
            // Match receives both the star index and the orbit of the origin hive, not its astro
            // ID.
            var rule = Rules.Match(origin.starData.index, origin.hiveOrbitIndex);
            if (rule == null) return;

            ApplyTarget(ref tinder, sector, origin, rule);
        }

        private static void ApplyTarget(ref DFTinderComponent tinder, SpaceSector sector,
            EnemyDFHiveSystem origin, Rule rule)
        {
            int target = rule.TargetStar;

            // ---- 边界判断 1：目标星系必须存在，否则会数组越界 ----
            var stars = sector.galaxy.stars;
            // The target is range-checked against the galaxy first because it is used below to
            // index starBlankOrbitCount and to describe the star.
            if (target < 0 || target >= stars.Length)
            {
                DarkFogDirectorPlugin.LogWarn($"规则目标星系越界，已忽略：{rule}");
                return;
            }

            // ---- 火种的目标数组 ----
            var blanks = tinder.starBlankOrbitCount; // int[] 
            var ids = tinder.sortedStarIndices;       // int[]，与 starValues 同长
            var values = tinder.starValues;           // int[]

            // ---- 防呆判断 ----
            if (blanks == null || ids == null || values == null) return;
            if (ids.Length != values.Length) return;
            if (target >= blanks.Length) return;

            int count = ids.Length;
            // An empty list has no first entry to replace.
            if (count == 0) return;

            // ---- 边界判断 2：目标星系必须还有空余巢穴轨道 ----
            if (blanks[target] <= 0)
            {
                // A target star with no free orbit keeps the game's choice, and only an info line
                // is logged.
                DarkFogDirectorPlugin.LogInfo(
                    $"目标星系 {Describe(sector, target)} 已无空余巢穴轨道，本次沿用原版目标。");
                return;
            }

            // ---- 改写：首位换成指令星，匹配值依次递增 ----
            ids[0] = target;     // sortedStarIndices 在此语境下存的是“目标星系下标”
            values[0] = 200000;
            // The values become a strictly increasing run from 200000; for a list of four that is
            // 200000, 200001, 200002, 200003, whatever they held before.
            for (int k = 1; k < count; k++)
            {
                values[k] = values[k - 1] + 1;
            }

            DarkFogDirectorPlugin.LogDebug(
                $"火种 {tinder.id}：源巢穴 {origin.hiveAstroId}（星系 {origin.starData.index} 轨道 {origin.hiveOrbitIndex}）" +
                $"-> 目标 {Describe(sector, target)}");
        }

        // ------------------------------------------------------------
        // 强制起飞（PrepareDispatchLogic 前缀入口）
        // ------------------------------------------------------------
        // 按巢穴 astroId 记录上次强制起飞的 tick，用于冷却；换新星系时清空
        private static readonly Dictionary<int, int> ForceClock = new Dictionary<int, int>();
        /// <summary>
        /// Galaxy the cooldown entries belong to; when a different galaxy object shows up,
        /// ForceClock is cleared so ticks from it are not compared.
        /// </summary>
        private static GalaxyData _clockGalaxy;

        /// <summary>
        /// 返回 true = 跳过原版 PrepareDispatchLogic（我们自己完成发射）；
        /// false = 交还给原版流程。
        /// </summary>
        internal static bool TryForceLaunch(ref DFTinderComponent tinder, EnemyDFHiveSystem hive, int cooldownTicks)
        {
            // Any missing hive, sector, galaxy or star returns false, which lets the game's
            // dispatch run normally.
            if (hive == null || hive.sector == null || hive.sector.galaxy == null) return false;
            if (hive.starData == null) return false;

            Rules.EnsureResolved(hive.sector.galaxy);
            var rule = Rules.Match(hive.starData.index, hive.hiveOrbitIndex);
            // Only rules with Force set act here; redirection without Force is handled by the
            // postfix alone.
            if (rule == null || !rule.Force) return false;

            // ---- 找到当前正在检视的这个火种 ----
            var pool = hive.tinders;
            if (pool == null || pool.buffer == null) return false;
            int slot = -1;
            // The scan starts at slot 1, stops before cursor and matches by tinder id rather than
            // by slot position.
            for (int s = 1; s < pool.cursor; s++)
            {
                if (pool.buffer[s].id == tinder.id) { slot = s; break; }
            }
            if (slot < 0) return false;

            // ---- 仅当火种的建造者物质与能量都已攒满时，才强制把它发射出去 ----
            if (!IsTinderLoaded(hive, slot)) return false;

            // ---- 冷却：同一巢穴两次强制起飞之间至少间隔 ForceCooldownTicks ----
            if (!ReferenceEquals(_clockGalaxy, hive.sector.galaxy))
            {
                ForceClock.Clear();
                _clockGalaxy = hive.sector.galaxy;
            }
            // The hive's own tick counter is the clock, and a hive with no entry is never delayed.
            // Example: with 1800, a forced launch at tick 5000 blocks the next one until tick
            // 6800.
            int nowTick = hive.ticks;
            int last;
            if (ForceClock.TryGetValue(hive.hiveAstroId, out last))
            {
                if (nowTick - last < cooldownTicks) return false;
            }

            // ---- 目标星系上取得（或新建）一座巢穴作为落点 ----
            int targetAstro = EnsureHiveInStar(hive.sector, rule.TargetStar);
            if (targetAstro <= 0) return false;

            // ---- 发射：把附加器迁移到目标星系 ----
            pool.buffer[slot].DispatchFromHive(hive.sector, targetAstro);
            // The clock is stamped only after a dispatch, so rejected attempts do not restart the
            // cooldown.
            ForceClock[hive.hiveAstroId] = nowTick;

            DarkFogDirectorPlugin.LogInfo(
                $"强制发射：巢穴 {hive.hiveAstroId} -> {Describe(hive.sector, rule.TargetStar)}（目标 astroId {targetAstro}）");
            return true;
        }

        /// <summary>
        /// 该火种对应的建造者是否已经攒满物质与能量。
        /// </summary>
        private static bool IsTinderLoaded(EnemyDFHiveSystem hive, int slot)
        {
            int builderId = hive.tinders.buffer[slot].builderId;
            // A builder id of 0 or less, or one at or past cursor, counts as not loaded.
            if (builderId <= 0) return false;

            var builders = hive.builders;
            if (builders == null || builders.buffer == null) return false;
            if (builderId >= builders.cursor) return false;

            var b = builders.buffer[builderId];
            // Matter and energy must both reach their maxima; when a maximum is 0, any
            // non-negative current value satisfies that half.
            return b.matter >= b.maxMatter && b.energy >= b.maxEnergy;
        }

        /// <summary>确保目标星系上至少有一座巢穴（没有就按原版算法新建），返回其基础 ID。</summary>
        internal static int EnsureHiveInStar(SpaceSector sector, int starIndex)
        {
            if (sector == null || sector.galaxy == null) return -1;
            if (starIndex < 0 || starIndex >= sector.galaxy.stars.Length) return -1;

            // dfHives holds one linked-list head per star index, chained through nextSibling.
            var existing = sector.dfHives[starIndex];
            if (existing != null)
            {
                // 已有巢穴：沿链表走到最后一座，返回它的基础 ID。
                var node = existing;
                var last = existing;
                while (node != null)
                {
                    last = node;
                    node = node.nextSibling;
                }
                // With several hives on the star, the one at the end of the chain is returned.
                return last.hiveAstroId;
            }

            // 没有巢穴：按原版算法造一座
            var created = sector.TryCreateNewHive(sector.galaxy.stars[starIndex]);
            // A null from TryCreateNewHive becomes -1, which TryForceLaunch treats as no target.
            return created == null ? -1 : created.hiveAstroId;
        }

        internal static string Describe(SpaceSector sector, int starIndex)
        {
            if (sector == null || sector.galaxy == null) return $"#{starIndex}";
            var stars = sector.galaxy.stars;
            if (starIndex < 0 || starIndex >= stars.Length) return $"#{starIndex}";
            var s = stars[starIndex];
            // Example: star 3 with display name Alpha prints as Alpha(#3); an empty display name
            // falls back to name, and an out-of-range index prints as #n.
            string name = string.IsNullOrEmpty(s.displayName) ? s.name : s.displayName;
            return $"{name}(#{starIndex})";
        }

        // ------------------------------------------------------------
        // 清单导出（热键 F9）
        // ------------------------------------------------------------
        internal static string BuildDump(SpaceSector sector)
        {
            // The report lists stars with their hive counts, then every hive with star index,
            // orbit and realized flag, then rule syntax notes.
            var sb = new StringBuilder();
            sb.AppendLine("# DarkFogDirector 现场快照");

            if (sector == null || sector.galaxy == null)
            {
                sb.AppendLine("(未进入游戏，无法读取星图)");
                return sb.ToString();
            }

            // 1) 星系清单（索引 + 名称 + 星类型）
            var stars = sector.galaxy.stars;
            sb.AppendLine("# 星系清单：索引 | 名称 | 类型 | 已建巢穴数");
            for (int i = 0; i < stars.Length; i++)
            {
                int count = 0;
                var node = sector.dfHives[i];
                while (node != null) { count++; node = node.nextSibling; }
                // Star rows use displayName only, without the name fallback Describe applies.
                sb.AppendLine($"{i} | {stars[i].displayName} | {stars[i].type} | {count}");
            }

            // 2) 巢穴清单（ID + 所在星系 + 归属轨道）
            sb.AppendLine();
            sb.AppendLine("# 巢穴清单：astroId | 星系索引 | 轨道 | 已实体化");
            // This loop runs over the length of dfHives rather than the star count.
            for (int si = 0; si < sector.dfHives.Length; si++)
            {
                var node = sector.dfHives[si];
                while (node != null)
                {
                    sb.AppendLine($"{node.hiveAstroId} | {si} | {node.hiveOrbitIndex} | {node.realized}");
                    node = node.nextSibling;
                }
            }

            sb.AppendLine();
            sb.AppendLine("# 规则写法：  源 => 目标     源可为 星系索引 / 星系名 / 星系索引:轨道");
            sb.AppendLine("#             目标后加 ! 表示允许强制起飞");
            return sb.ToString();
        }

        /// <summary>
        /// One RuleBook for the whole process: Awake and the reload hotkey call Load on it, and
        /// both patch paths call EnsureResolved and Match on it.
        /// </summary>
        internal static readonly RuleBook Rules = new RuleBook();
    }
}
