/*
 * Carries out panel requests to send a tinder from a chosen hive to a chosen star, and queues them
 * when that cannot happen at once. RequestLaunch checks that the target star has a free orbit,
 * then tries an idle docked tinder, then spawning one on the spot; either way DispatchSlot creates
 * a new hive on the target star, fills the tinder's builder and dispatches it. If neither works,
 * the order is stored in _pending under the source hive's astro ID, and TryConsume, called from
 * the dispatch prefix, later runs it on the tinder the game is dispatching. The other helpers
 * count orbits, hives and tinders and build the text the panel shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DarkFogDirector
{
    /// <summary>面板下达的「从某巢穴向某个星系发射火种」指令。</summary>
    internal sealed class LaunchOrder
    {
        /// <summary>
        /// Astro ID of the hive that should launch; also the key under which the order is queued.
        /// </summary>
        public int SourceHiveAstroId;
        /// <summary>
        /// Star index, not astro ID, of the destination.
        /// </summary>
        public int TargetStar;
    }

    /// <summary>
    /// 「让巢穴立刻向指定星系发射火种」的执行后端。
    ///
    ///   • RequestLaunch() 优先使用停泊中的空闲火种，其次当场生成一颗；
    ///     两者都不行时把指令挂起；
    ///   • TryConsume() 在原版流水线调度火种时执行挂起的指令。
    /// </summary>
    internal static class LaunchOrders
    {
        internal const int TinderIdleStage = 254;
        internal const int TinderSailingStage = 0;

        /// <summary>
        /// At most one order per source hive: a new request for the same hive replaces the earlier
        /// one.
        /// </summary>
        private static readonly Dictionary<int, LaunchOrder> _pending = new Dictionary<int, LaunchOrder>();

        /// <summary>当前挂起的指令总数（面板展示用）。</summary>
        internal static int PendingCount { get { return _pending.Count; } }

        /// <summary>本巢穴已有挂起指令吗？（面板防止重复发送用）</summary>
        internal static bool HasPending(int hiveAstroId)
        {
            return _pending.ContainsKey(hiveAstroId);
        }

        /// <summary>撤销本巢穴的挂起指令（面板「取消」按钮）。</summary>
        internal static string CancelPending(int hiveAstroId)
        {
            return _pending.Remove(hiveAstroId) ? L.T("cancel_ok") : L.T("cancel_none");
        }

        /// <summary>
        /// 一颗星能容纳的巢穴总数（轨道容量）。
        ///
        /// 优先取 StarData.maxHiveCount；未设置时黑洞 / 中子星按 6，其余按 3，
        /// 最大不超过 8。这里只读，绝不回写。
        /// </summary>
        internal static int OrbitCapacity(StarData star)
        {
            if (star == null) return 0;
            int cap = star.maxHiveCount;
            // Example: a black hole with maxHiveCount 0 gets 6, any other type with 0 gets 3, and
            // a stored 10 is cut to 8.
            if (cap <= 0) cap = star.type == EStarType.BlackHole || star.type == EStarType.NeutronStar ? 6 : 3;
            if (cap > Director.OrbitsPerStar) cap = Director.OrbitsPerStar;
            return cap;
        }

        internal static int HiveCountInStar(SpaceSector sector, int starIndex)
        {
            // A missing hive table or an out-of-range star index counts as zero hives.
            if (sector == null || sector.dfHives == null) return 0;
            if (starIndex < 0 || starIndex >= sector.dfHives.Length) return 0;
            int n = 0;
            var node = sector.dfHives[starIndex];
            while (node != null) { n++; node = node.nextSibling; }
            return n;
        }

        /// <summary>目标星系还有几个空轨道可开新巢穴（OrbitCapacity - 已建，最小为 0）。</summary>
        internal static int FreeOrbits(SpaceSector sector, int starIndex)
        {
            if (sector == null || sector.galaxy == null) return 0;
            var stars = sector.galaxy.stars;
            if (starIndex < 0 || starIndex >= stars.Length) return 0;
            // Example: capacity 3 with 4 hives built gives -1, which is returned as 0.
            int free = OrbitCapacity(stars[starIndex]) - HiveCountInStar(sector, starIndex);
            return free > 0 ? free : 0;
        }

        // 数一下当前所有火种格子里实际装了几颗火种（id 与下标不符的格子跳过）。
        internal static int CountTinders(EnemyDFHiveSystem hive)
        {
            int n = 0;
            // The visitor always returns true, so every occupied slot is counted.
            EachTinder(hive, delegate(int slot, DFTinderComponent t) { n++; return true; });
            return n;
        }

        /// <summary>还在停泊架（stage==254）且没有目标、没有出发方向的火种数。</summary>
        internal static int CountReadyTinders(EnemyDFHiveSystem hive)
        {
            int n = 0;
            EachTinder(hive, delegate(int slot, DFTinderComponent t)
            {
                // Ready means docked with no target hive and no direction, the same test
                // FindIdleSlot applies.
                if (t.stage == TinderIdleStage && t.targetHiveAstroId == 0 && t.direction == 0) n++;
                return true;
            });
            return n;
        }

        /// <summary>
        /// Returning false from the visitor stops EachTinder early.
        /// </summary>
        private delegate bool TinderVisitor(int slot, DFTinderComponent tinder);

        private static void EachTinder(EnemyDFHiveSystem hive, TinderVisitor visit)
        {
            if (hive == null || hive.tinders == null || hive.tinders.buffer == null) return;
            var buf = hive.tinders.buffer;
            int cap = hive.tinders.cursor;   // 只扫已发放过的格子
            // The cursor is clamped to the buffer length so the loop cannot read past the array.
            if (cap > buf.Length) cap = buf.Length;
            for (int i = 1; i < cap; i++)
            {
                var t = buf[i];
                if (t.id != i) continue;     // 空格子或未激活
                if (!visit(i, t)) break;
            }
        }

        /// <summary>找一颗停泊中、没有目标的空闲火种，返回其格子下标；没有则 -1。</summary>
        private static int FindIdleSlot(EnemyDFHiveSystem hive)
        {
            if (hive == null || hive.tinders == null || hive.tinders.buffer == null) return -1;
            var buf = hive.tinders.buffer;
            int cap = hive.tinders.cursor;
            if (cap > buf.Length) cap = buf.Length;
            for (int i = 1; i < cap; i++)
            {
                var t = buf[i];
                // The first matching slot in ascending order wins.
                if (t.id == i && t.stage == TinderIdleStage && t.targetHiveAstroId == 0 && t.direction == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>按火种 id 找格子下标；没有则 -1。</summary>
        private static int FindSlot(EnemyDFHiveSystem hive, int tinderId)
        {
            if (hive == null || hive.tinders == null || hive.tinders.buffer == null) return -1;
            var buf = hive.tinders.buffer;
            int cap = hive.tinders.cursor;
            if (cap > buf.Length) cap = buf.Length;
            for (int i = 1; i < cap; i++)
            {
                // Unlike EachTinder, this only compares with the requested id and does not require
                // id to equal the slot.
                if (buf[i].id == tinderId) return i;
            }
            return -1;
        }

        /// <summary>把建造者的物质、能量与护盾补满。</summary>
        internal static bool FillResources(EnemyDFHiveSystem hive, int builderId)
        {
            var builders = hive != null ? hive.builders : null;
            if (builders == null || builders.buffer == null) return false;
            // A missing pool, or a builder id outside 1 to cursor - 1 or past the buffer, returns
            // false with nothing changed.
            if (builderId <= 0 || builderId >= builders.cursor || builderId >= builders.buffer.Length) return false;

            var b = builders.buffer[builderId];
            // Each value is raised only when its maximum is positive; the edited builder is then
            // written back into its buffer slot.
            if (b.maxMatter > 0) b.matter = b.maxMatter;
            if (b.maxEnergy > 0) b.energy = b.maxEnergy;
            if (b.spMax > 0) b.sp = b.spMax;
            builders.buffer[builderId] = b;
            return true;
        }

        /// <summary>
        /// 面板入口：让巢穴 <paramref name="hiveAstroId"/> 向星系 <paramref name="targetStar"/> 发射火种。
        /// 先用空闲火种，再尝试当场生成；都不行就挂起，等原版调度时由 TryConsume 执行。
        /// </summary>
        internal static string RequestLaunch(SpaceSector sector, int hiveAstroId, int targetStar)
        {
            if (sector == null || sector.galaxy == null) return L.T("lg_not_in_game");

            EnemyDFHiveSystem hive = sector.GetHiveByAstroId(hiveAstroId);
            if (hive == null) return L.T("lg_hive_gone");

            // Capacity is checked before any tinder is touched, so a full target star is rejected
            // without queuing.
            if (FreeOrbits(sector, targetStar) <= 0)
                return L.T("lg_cap_full", Director.Describe(sector, targetStar));

            int slot = FindIdleSlot(hive);
            if (slot >= 0) return DispatchSlot(sector, hive, slot, targetStar, L.T("how_filled"));

            // Spawning is only tried when no idle tinder was found.
            int spawned = SpawnTinderNow(hive);
            if (spawned >= 0) return DispatchSlot(sector, hive, spawned, targetStar, L.T("how_spawned"));

            // Logged before queuing; -1 in the text marks a missing dock array or tinder pool.
            DarkFogDirectorPlugin.LogWarn(
                $"hive {hive.hiveAstroId}: cannot launch now (realized={hive.realized} " +
                $"tinderDocks={(hive.tinderDocks != null ? hive.tinderDocks.Length : -1)} " +
                $"tinders.cursor={(hive.tinders != null ? hive.tinders.cursor : -1)} proto=8119)");

            var order = new LaunchOrder();
            order.SourceHiveAstroId = hiveAstroId;
            order.TargetStar = targetStar;
            // Capacity is not checked again for queued orders until TryConsume tries to create the
            // hive.
            _pending[hiveAstroId] = order;
            return L.T("lg_pending", DescribeHive(hive), Director.Describe(sector, targetStar));
        }

        internal static bool TryConsume(ref DFTinderComponent tinder, EnemyDFHiveSystem hive)
        {
            // 没有任何挂起指令 → 直接放行；绝大多数帧走这条路径。
            if (_pending.Count == 0) return false;
            if (hive == null || hive.sector == null) return false;

            LaunchOrder order;
            // Only an order from the hive the game is dispatching for right now can run.
            if (!_pending.TryGetValue(hive.hiveAstroId, out order)) return false;

            int slot = FindSlot(hive, tinder.id);
            // The game's own tinder is used; if its id is not in the pool, the order stays queued.
            if (slot < 0) return false;

            int target = CreateHiveInStar(hive.sector, order.TargetStar);
            // A failed hive creation drops the order instead of keeping it for another try.
            if (target <= 0)
            {
                // 目标星系无法再建巢穴：遗弃本条指令（原版不受影响）。
                _pending.Remove(hive.hiveAstroId);
                DarkFogDirectorPlugin.LogWarn($"queued order dropped: target star {Director.Describe(hive.sector, order.TargetStar)} is at its hive cap.");
                return false;
            }

            // The builder is filled before dispatch, the same order of steps DispatchSlot uses.
            FillResources(hive, hive.tinders.buffer[slot].builderId);
            hive.tinders.buffer[slot].DispatchFromHive(hive.sector, target);
            // The order is removed only after the dispatch; returning true makes the prefix skip
            // the game's PrepareDispatchLogic.
            _pending.Remove(hive.hiveAstroId);
            DarkFogDirectorPlugin.LogInfo($"queued order executed: hive {hive.hiveAstroId} -> {Director.Describe(hive.sector, order.TargetStar)} (astroId {target})");
            return true;
        }

        private static string DispatchSlot(SpaceSector sector, EnemyDFHiveSystem hive, int slot, int targetStar, string how)
        {
            // RequestLaunch only passes non-negative slots, so this guards other callers.
            if (slot < 0) return L.T("lg_none");

            // A new hive is created on the target star for every launch; hives already there are
            // not reused.
            int target = CreateHiveInStar(sector, targetStar);
            if (target <= 0) return L.T("lg_create_fail");

            FillResources(hive, hive.tinders.buffer[slot].builderId);
            hive.tinders.buffer[slot].DispatchFromHive(sector, target);
            return L.T("lg_launched", how, DescribeHive(hive), Director.Describe(sector, targetStar));
        }

        /// <summary>当场为巢穴生成一颗火种，返回其格子下标；失败返回 -1。</summary>
        internal static int SpawnTinderNow(EnemyDFHiveSystem hive)
        {
            if (hive == null) return -1;

            var docks = hive.tinderDocks;
            if (docks == null || docks.Length == 0) return -1;
            // No spawn once the idle count has reached the number of docks.
            if (hive.idleTinderCount >= docks.Length) return -1;

            if (hive.idleTinderIds != null && hive.idleTinderCount >= hive.idleTinderIds.Length)
            {
                DarkFogDirectorPlugin.LogWarn($"hive {hive.hiveAstroId}: idle tinder list is full ({hive.idleTinderCount}/{hive.idleTinderIds.Length}), refusing to spawn more.");
                return -1;
            }

            try
            {
                // The tinder is queued as a deferred change and the queue is flushed at once, so
                // it exists before the slot search below.
                hive.AddTinderDeferred(0);
                hive.ExecuteDeferredEnemyChange();
            }
            catch (Exception ex)
            {
                DarkFogDirectorPlugin.LogWarn("spawning tinder on demand failed: " + ex.Message);
                return -1;
            }
            // The result is whatever FindIdleSlot finds after the flush, or -1 if no slot passes
            // the idle test.
            return FindIdleSlot(hive);
        }

        /// <summary>按原版算法在目标星系新建一座巢穴，返回其基础 ID；失败返回 -1。</summary>
        private static int CreateHiveInStar(SpaceSector sector, int starIndex)
        {
            if (sector == null || sector.galaxy == null) return -1;
            var stars = sector.galaxy.stars;
            if (starIndex < 0 || starIndex >= stars.Length) return -1;

            var created = sector.TryCreateNewHive(stars[starIndex]);
            return created == null ? -1 : created.hiveAstroId;
        }

        internal static string DescribeHive(EnemyDFHiveSystem hive)
        {
            if (hive == null) return "?";
            string name = "?";
            if (hive.starData != null)
            {
                name = string.IsNullOrEmpty(hive.starData.displayName) ? hive.starData.name : hive.starData.displayName;
            }
            // The name falls back to the star's internal name when displayName is empty, and to ?
            // with no star; the orbit index is passed along.
            return L.T("hive_desc", name, hive.hiveOrbitIndex);
        }

        internal static string StageName(DFTinderComponent t)
        {
            if (t.stage == TinderIdleStage) return L.T("stage_docked");
            if (t.stage == -1) return L.T("stage_takeoff");
            if (t.stage == TinderSailingStage) return L.T("stage_sailing");
            // Stages other than docked, -1 and sailing are shown with their raw number.
            return L.T("stage_other", t.stage);
        }
    }
}
