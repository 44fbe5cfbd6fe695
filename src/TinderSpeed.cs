/*
 * Overrides the interstellar speed of dark fog tinders using a global default plus per-tinder
 * values, both held in static state. The per-tinder values are keyed by the hive astro id combined
 * with the tinder id. A Harmony postfix on TinderSailLogic calls OnSailTick, which writes the
 * effective speed into the origin hive's tinder pool while a tinder sails. OnSailTick also drops
 * per-tinder entries once a tinder leaves the sailing, idle or -1 stages. ApplyNow pushes the
 * speeds to every sailing tinder at once, and Collect builds display rows from the same pools and
 * override table.
 */
using System.Collections.Generic;

namespace DarkFogDirector
{
    /// <summary>
    /// 火种星际航行速度 uSpeed 的覆写。
    ///
    /// 覆写逻辑：在 TinderSailLogic **之后**改写 uSpeed。
    ///
    /// 覆盖表以 (巢穴AstroId, 火种id) 为键；id 槽位可复用，故键必须带巢穴。
    /// </summary>
    internal static class TinderSpeed
    {
        /// <summary>原版星际巡航速度。</summary>
        internal const float VanillaMaxSpeed = 1200f;

        /// <summary>全局默认速度；0 = 关闭覆写（原版行为）。</summary>
        internal static float GlobalSpeed;

        /// <summary>
        /// Values of 0 or below may be stored here, but Effective treats them as absent and falls
        /// back to GlobalSpeed.
        /// </summary>
        private static readonly Dictionary<long, float> _perTinder = new Dictionary<long, float>();

        internal static long Key(int hiveAstroId, int tinderId)
        {
            // The hive id fills the high 32 bits and the tinder id the low 32 bits. The uint cast
            // stops a negative tinder id from sign-extending over the hive bits. Hive 5 with
            // tinder 3 gives 5·2^32 + 3 = 21474836483.
            return ((long)hiveAstroId << 32) | (uint)tinderId;
        }

        internal static void SetTinder(int hiveAstroId, int tinderId, float speed)
        {
            _perTinder[Key(hiveAstroId, tinderId)] = speed;
        }

        internal static bool ClearTinder(int hiveAstroId, int tinderId)
        {
            return _perTinder.Remove(Key(hiveAstroId, tinderId));
        }

        internal static bool HasTinder(int hiveAstroId, int tinderId)
        {
            return _perTinder.ContainsKey(Key(hiveAstroId, tinderId));
        }

        internal static void ClearAll()
        {
            // Setting GlobalSpeed to 0 as well switches every override off.
            GlobalSpeed = 0f;
            _perTinder.Clear();
        }

        internal static int OverrideCount { get { return _perTinder.Count; } }

        /// <summary>0 = 关闭覆写（原版速度）。</summary>
        internal static float Effective(int hiveAstroId, int tinderId)
        {
            float v;
            // With a per-tinder value of 2000 the result is 2000. With a per-tinder value of 0 and
            // a global of 1500 it is 1500. With neither, or with a negative global, it is 0.
            if (_perTinder.TryGetValue(Key(hiveAstroId, tinderId), out v) && v > 0f)
                return v;
            return GlobalSpeed > 0f ? GlobalSpeed : 0f;
        }

        /// <summary>
        /// 立即对所有在途火种应用覆写速度（调试/手动刷新用；不保证游戏不会再改）。
        /// </summary>
        internal static int ApplyNow(SpaceSector sector)
        {
            int changed = 0;
            if (sector == null || sector.dfHives == null) return 0;
            for (int ai = 0; ai < sector.dfHives.Length; ai++)
            {
                // Each dfHives slot heads a chain of hives linked through nextSibling, and every
                // hive in each chain is visited.
                for (EnemyDFHiveSystem hive = sector.dfHives[ai]; hive != null; hive = hive.nextSibling)
                {
                    DataPool<DFTinderComponent> tinders = hive.tinders;
                    if (tinders == null || tinders.buffer == null) continue;
                    int cursor = tinders.cursor;
                    // The cursor is clamped to the buffer length so indexing stays in bounds. Slot
                    // 0 is skipped, and a slot counts as live only when its id equals its index.
                    if (cursor > tinders.buffer.Length) cursor = tinders.buffer.Length;
                    for (int i = 1; i < cursor; i++)
                    {
                        if (tinders.buffer[i].id != i) continue;
                        if (tinders.buffer[i].stage != LaunchOrders.TinderSailingStage) continue;
                        if (tinders.buffer[i].targetHiveAstroId == 0) continue;
                        // The key uses the hive being walked, while OnSailTick keys by
                        // originHiveAstroId. The count returned covers only slots that were
                        // actually written.
                        float s = Effective(hive.hiveAstroId, i);
                        if (s <= 0f) continue;
                        tinders.buffer[i].uSpeed = s;
                        changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>TinderSailLogic 后缀：应用该巢穴该火种的专属/全局速度。</summary>
        internal static void OnSailTick(ref DFTinderComponent tinder, SpaceSector sector)
        {
            if (sector == null) return;
            // 没有来源巢穴的火种不处理
            if (tinder.originHiveAstroId <= 0) return;
            // 只改在途巡航火种（stage==0）；stage 为 254 或 -1 时保留覆盖，
            // 其余阶段清除该火种的覆盖，避免 (巢穴,火种id) 复用把残留覆盖泄到新火种。
            if (tinder.stage != LaunchOrders.TinderSailingStage && tinder.stage != LaunchOrders.TinderIdleStage && tinder.stage != -1)
            {
                // The entry is removed under the origin hive's key, which matches keys created
                // with that hive id.
                _perTinder.Remove(Key(tinder.originHiveAstroId, tinder.id));
                return;
            }
            if (tinder.stage != LaunchOrders.TinderSailingStage) return;
            if (tinder.targetHiveAstroId == 0) return;
            float speed = Effective(tinder.originHiveAstroId, tinder.id);
            if (speed <= 0f) return;
            // The speed is written into the origin hive's pool entry, the first slot from 1 whose
            // id matches, rather than into the ref parameter.
            EnemyDFHiveSystem hive = sector.GetHiveByAstroId(tinder.originHiveAstroId);
            if (hive == null) return;
            DataPool<DFTinderComponent> tinders = hive.tinders;
            if (tinders == null || tinders.buffer == null) return;
            int cursor = tinders.cursor;
            if (cursor > tinders.buffer.Length) cursor = tinders.buffer.Length;
            for (int i = 1; i < cursor; i++)
            {
                if (tinders.buffer[i].id == tinder.id)
                {
                    tinders.buffer[i].uSpeed = speed;
                    return;
                }
            }
        }

        /// <summary>供记分板展示的火种行。</summary>
        internal static void Collect(SpaceSector sector, List<TinderRow> into)
        {
            // The list is cleared first so the caller can reuse it. Every live tinder is listed,
            // whatever its stage.
            into.Clear();
            if (sector == null || sector.dfHives == null) return;
            for (int ai = 0; ai < sector.dfHives.Length; ai++)
            {
                for (EnemyDFHiveSystem hive = sector.dfHives[ai]; hive != null; hive = hive.nextSibling)
                {
                    DataPool<DFTinderComponent> tinders = hive.tinders;
                    if (tinders == null || tinders.buffer == null) continue;
                    int cursor = tinders.cursor;
                    if (cursor > tinders.buffer.Length) cursor = tinders.buffer.Length;
                    for (int i = 1; i < cursor; i++)
                    {
                        DFTinderComponent t = tinders.buffer[i];
                        if (t.id != i) continue;
                        TinderRow row = new TinderRow();
                        row.HiveAstroId = hive.hiveAstroId;
                        row.TinderId = i;
                        row.From = LaunchOrders.DescribeHive(hive);
                        row.Stage = LaunchOrders.StageName(t);
                        row.Speed = t.uSpeed;
                        row.Overridden = _perTinder.ContainsKey(Key(hive.hiveAstroId, i));
                        // A found target hive is described by name. An unknown one shows its raw
                        // astro id, and 0 or a negative value shows a dash.
                        if (t.targetHiveAstroId > 0)
                        {
                            EnemyDFHiveSystem th = sector.GetHiveByAstroId(t.targetHiveAstroId);
                            row.Target = th != null
                                ? LaunchOrders.DescribeHive(th)
                                : "astroId " + t.targetHiveAstroId;
                        }
                        else row.Target = "—";
                        into.Add(row);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs after DFTinderComponent.TinderSailLogic. Exceptions are caught and logged, so a failure
    /// only skips the override for that one call.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(DFTinderComponent), "TinderSailLogic")]
    internal static class Patch_TinderSailLogic
    {
        [HarmonyLib.HarmonyPostfix]
        internal static void Postfix(ref DFTinderComponent __instance, SpaceSector sector)
        {
            try
            {
                TinderSpeed.OnSailTick(ref __instance, sector);
            }
            catch (System.Exception e)
            {
                DarkFogDirectorPlugin.LogError(
                    "speed override failed (ignored this tick): " + e.Message);
            }
        }
    }

    /// <summary>
    /// One scoreboard row, filled by Collect. Speed is the uSpeed currently in the pool. Overridden
    /// is true whenever a per-tinder entry exists, even if its value is 0 or below.
    /// </summary>
    internal struct TinderRow
    {
        public int HiveAstroId;
        public int TinderId;
        public string From;
        public string Target;
        public string Stage;
        public float Speed;
        public bool Overridden;
    }
}
