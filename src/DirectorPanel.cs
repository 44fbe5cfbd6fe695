/*
 * Draws an IMGUI window with a launch tab and a tinder tab over lists that Refresh rebuilds.
 * Toggle shows the window and refreshes at once, and Tick refreshes again each real-time second
 * while the window is shown. OnGUI places the window from PanelX and PanelY, where a negative
 * value means centred, and writes any drag or double-click reset back to those entries. Buttons
 * pass the current selections to LaunchOrders and TinderSpeed and keep the text they return in
 * _status, which stays on screen until the next action replaces it.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DarkFogDirector
{
    /// <summary>
    /// 游戏内面板（IMGUI）：「发射指挥」与「火种管理」两页。
    /// 反斜杠开关；拖动标题栏移动并记忆到 PanelX / PanelY，双击标题栏复位到屏幕中央。
    /// </summary>
    internal static class DirectorPanel
    {
        /// <summary>
        /// GUI.Window tells windows apart by this id from frame to frame, so it must not clash with
        /// another window's id.
        /// </summary>
        private const int WindowId = 0x0DF0;
        /// <summary>
        /// The size is used for centring as well as for the window; TitleHeight is the strip that
        /// drags the window and takes double-clicks.
        /// </summary>
        private const float Width = 640f, Height = 560f, TitleHeight = 20f;
        /// <summary>
        /// Measured on the real-time clock, so the lists also refresh while the game is paused.
        /// </summary>
        private const float RefreshSeconds = 1f;

        private static bool _visible;
        private static int _tab;
        // null = st_default, shown in the current language
        private static string _status;
        private static float _nextRefresh;
        /// <summary>
        /// Set by DrawWindow inside GUI.Window and read right after that call in OnGUI.
        /// </summary>
        private static bool _recentre;

        /// <summary>
        /// -1 means nothing is selected; the hive is kept by astro id, the star by index, and the
        /// tinder by hive id plus tinder id.
        /// </summary>
        private static int _selectedHive = -1;
        private static int _selectedStar = -1;
        private static int _selectedTinderHive = -1;
        private static int _selectedTinderId = -1;
        /// <summary>
        /// Kept between frames because TextField only returns the text it was given plus the keys
        /// typed this frame.
        /// </summary>
        private static string _speedText = "";

        private static readonly List<EnemyDFHiveSystem> _hives = new List<EnemyDFHiveSystem>();
        private static readonly List<StarData> _stars = new List<StarData>();
        private static readonly List<TinderRow> _tinders = new List<TinderRow>();

        internal static void Toggle()
        {
            _visible = !_visible;
            if (_visible) Refresh();
        }

        internal static void Tick()
        {
            if (_visible && Time.realtimeSinceStartup >= _nextRefresh) Refresh();
        }

        internal static void SavePosition()
        {
            // Nothing is saved until the plug-in exists and its PanelX entry has been bound.
            if (DarkFogDirectorPlugin.Instance == null || DarkFogDirectorPlugin.PanelX == null) return;
            DarkFogDirectorPlugin.Instance.Config.Save();
        }

        private static SpaceSector CurrentSector()
        {
            return GameMain.data?.spaceSector;
        }

        private static string StarName(StarData star)
        {
            return string.IsNullOrEmpty(star.displayName) ? star.name : star.displayName;
        }

        /// <summary>Selections that are no longer listed are dropped, so nothing stays picked out of sight.</summary>
        private static void Refresh()
        {
            _nextRefresh = Time.realtimeSinceStartup + RefreshSeconds;
            _hives.Clear();
            _stars.Clear();
            SpaceSector sector = CurrentSector();
            TinderSpeed.Collect(sector, _tinders);
            if (sector != null && sector.galaxy != null && sector.dfHives != null)
            {
                // dfHives has a slot per star index, each the head of a list joined by
                // nextSibling, so every hive of every star is listed.
                for (int si = 0; si < sector.dfHives.Length; si++)
                    for (EnemyDFHiveSystem hive = sector.dfHives[si]; hive != null; hive = hive.nextSibling)
                        _hives.Add(hive);
                // Only stars with a free hive orbit are offered as targets.
                for (int i = 0; i < sector.galaxy.stars.Length; i++)
                    if (LaunchOrders.FreeOrbits(sector, i) > 0) _stars.Add(sector.galaxy.stars[i]);
            }
            if (!_hives.Exists(h => h.hiveAstroId == _selectedHive)) _selectedHive = -1;
            if (!_stars.Exists(s => s.index == _selectedStar)) _selectedStar = -1;
            if (!_tinders.Exists(t => t.HiveAstroId == _selectedTinderHive && t.TinderId == _selectedTinderId))
                _selectedTinderHive = _selectedTinderId = -1;
        }

        internal static void OnGUI()
        {
            if (!_visible) return;
            float x = DarkFogDirectorPlugin.PanelX.Value;
            float y = DarkFogDirectorPlugin.PanelY.Value;
            // A negative spot centres the window: on a 1920 by 1080 screen that is ((1920 - 640) /
            // 2, (1080 - 560) / 2) = (640, 260).
            Rect rect = new Rect(x < 0f ? (Screen.width - Width) / 2f : x,
                y < 0f ? (Screen.height - Height) / 2f : y, Width, Height);
            // Cleared before GUI.Window because DrawWindow runs inside that call and may set it.
            _recentre = false;
            Rect moved = GUI.Window(WindowId, rect, DrawWindow, L.T("title"));
            // A reset wins over a drag in the same frame and stores -1, so the window stays
            // centred if the screen size changes.
            if (_recentre)
            {
                DarkFogDirectorPlugin.PanelX.Value = -1f;
                DarkFogDirectorPlugin.PanelY.Value = -1f;
            }
            else if (moved.x != rect.x || moved.y != rect.y)
            {
                DarkFogDirectorPlugin.PanelX.Value = moved.x;
                DarkFogDirectorPlugin.PanelY.Value = moved.y;
            }
        }

        private static void DrawWindow(int id)
        {
            Event e = Event.current;
            // Mouse positions here are relative to the window, so a y below TitleHeight means a
            // double-click on the title strip.
            if (e.type == EventType.MouseDown && e.clickCount == 2 && e.mousePosition.y < TitleHeight) _recentre = true;

            GUILayout.Label(L.T("drag_hint"));
            GUILayout.Label(L.T("header", KeyCode.Backslash, _hives.Count, _stars.Count, _tinders.Count,
                LaunchOrders.PendingCount));
            _tab = GUILayout.Toolbar(_tab, new string[] { L.T("tab_launch"), L.T("tab_tinders") });
            if (_tab == 0) DrawLaunchTab();
            else DrawTindersTab();

            // A null status is translated each time it is drawn, so the default text follows a
            // change of language.
            GUILayout.Label(_status ?? L.T("st_default"));
            if (GUILayout.Button(L.T("btn_close"))) _visible = false;
            GUI.DragWindow(new Rect(0f, 0f, Width, TitleHeight));
        }

        private static void DrawLaunchTab()
        {
            SpaceSector sector = CurrentSector();
            GUILayout.Label(L.T("src_header"));
            if (_hives.Count == 0) GUILayout.Label(L.T("src_empty"));
            foreach (EnemyDFHiveSystem hive in _hives)
            {
                string row = L.T("hive_row", StarName(hive.starData), hive.hiveAstroId, hive.hiveOrbitIndex,
                    LaunchOrders.CountTinders(hive), LaunchOrders.CountReadyTinders(hive));
                if (LaunchOrders.HasPending(hive.hiveAstroId)) row += "   " + L.T("pending_tag");
                // A toggle only sets the selection when it returns true, so clicking the selected
                // row again leaves it selected and the rows act as radio buttons.
                if (GUILayout.Toggle(_selectedHive == hive.hiveAstroId, row)) _selectedHive = hive.hiveAstroId;
            }

            GUILayout.Label(L.T("dst_header"));
            if (_stars.Count == 0) GUILayout.Label(L.T("dst_empty"));
            foreach (StarData star in _stars)
            {
                string row = L.T("star_row", StarName(star), star.index,
                    LaunchOrders.HiveCountInStar(sector, star.index), LaunchOrders.OrbitCapacity(star));
                if (GUILayout.Toggle(_selectedStar == star.index, row)) _selectedStar = star.index;
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L.T("btn_launch"))) Launch(sector);
            if (GUILayout.Button(L.T("btn_refresh")))
            {
                Refresh();
                _status = L.T("st_refreshed");
            }
            if (GUILayout.Button(L.T("btn_cancel")))
                _status = _selectedHive < 0 ? L.T("st_pick_hive") : LaunchOrders.CancelPending(_selectedHive);
            GUILayout.EndHorizontal();
        }

        private static void Launch(SpaceSector sector)
        {
            // The checks run in this order, so without a game the panel does not ask for a
            // selection.
            if (sector == null) _status = L.T("st_not_in_game");
            else if (_selectedHive < 0) _status = L.T("st_pick_hive");
            else if (_selectedStar < 0) _status = L.T("st_pick_star");
            else
            {
                _status = LaunchOrders.RequestLaunch(sector, _selectedHive, _selectedStar);
                // Refreshed at once so the counts and queued tags show the launch without waiting
                // for Tick.
                Refresh();
            }
        }

        private static void DrawTindersTab()
        {
            GUILayout.Label(L.T("tinder_header"));
            if (_tinders.Count == 0) GUILayout.Label(L.T("tinder_empty"));
            foreach (TinderRow t in _tinders)
            {
                string row = L.T("tinder_row", t.From, t.Target, t.Stage, t.Speed);
                // Overridden rows also show the speed TinderSpeed.Effective gives for that tinder,
                // such as a per-tinder 600 while the global value is 1500.
                if (t.Overridden) row += "   " + L.T("speed_override", TinderSpeed.Effective(t.HiveAstroId, t.TinderId));
                bool selected = t.HiveAstroId == _selectedTinderHive && t.TinderId == _selectedTinderId;
                if (GUILayout.Toggle(selected, row))
                {
                    _selectedTinderHive = t.HiveAstroId;
                    _selectedTinderId = t.TinderId;
                }
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("speed_label"));
            _speedText = GUILayout.TextField(_speedText);
            GUILayout.EndHorizontal();
            GUILayout.Label(L.T("speed_state", TinderSpeed.VanillaMaxSpeed, TinderSpeed.GlobalSpeed > 0f
                ? L.T("speed_override", TinderSpeed.GlobalSpeed) : L.T("speed_off")));

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L.T("btn_apply_one"))) ApplySpeed(true);
            if (GUILayout.Button(L.T("btn_apply_all"))) ApplySpeed(false);
            if (GUILayout.Button(L.T("btn_restore")))
            {
                TinderSpeed.ClearAll();
                _status = L.T("st_restored");
            }
            GUILayout.EndHorizontal();
        }

        private static void ApplySpeed(bool selectedOnly)
        {
            float speed;
            // The checks run in order. A selection is required only in the one-tinder case. The
            // number is parsed with the invariant culture, so "1.5" reads the same in every
            // locale. Last, the value must be above zero, which turns "0" away.
            if (selectedOnly && _selectedTinderId < 0) _status = L.T("st_pick_tinder");
            else if (!float.TryParse(_speedText, NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
                _status = L.T("st_speed_bad");
            else if (speed <= 0f) _status = L.T("st_speed_positive");
            else
            {
                if (selectedOnly) TinderSpeed.SetTinder(_selectedTinderHive, _selectedTinderId, speed);
                else TinderSpeed.GlobalSpeed = speed;
                // ApplyNow's count goes into the status; with one tinder in flight, 1500 for all
                // gives "applied to 1 tinder(s)".
                int changed = TinderSpeed.ApplyNow(CurrentSector());
                _status = L.T(selectedOnly ? "st_speed_one" : "st_speed_applied", speed, changed);
                Refresh();
            }
        }
    }
}
