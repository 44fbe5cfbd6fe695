/*
 * Reads a text file of `source => target` expansion rules and keeps only the raw strings.
 * Resolution happens later and lazily: each rule's source and target are turned into star indices
 * for a given GalaxyData, and an optional orbit is read from the source. After that, rules can be
 * looked up by hive position. Callers need to call Load first, then EnsureResolved with the
 * current galaxy, before Match or HasResolvableRule can give useful answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DarkFogDirector
{
    /// <summary>
    /// 巢群扩张指令簿：每行一条 `源 => 目标`，以 `#` 或 `//` 开头的行、空行忽略。
    ///
    /// 源巢穴（Source）：
    ///   <恒星>[:<轨道号>]   —— 恒星可写 starIndex、AstroId（>= 1000000）或恒星名
    ///
    /// 目标（Target）：
    ///   <恒星>[!]           —— 写法同上；末尾加 `!` 表示强制
    /// </summary>
    internal sealed class RuleBook
    {
        private readonly List<Rule> _rules = new List<Rule>();
        /// <summary>
        /// Records which galaxy the resolved fields belong to, compared by reference. Load sets it
        /// to null so that the next EnsureResolved call resolves again, even if the galaxy is the
        /// same one.
        /// </summary>
        private GalaxyData _resolvedFor;
        private string _path;

        internal string Path => _path;
        internal IList<Rule> All => _rules;

        internal void Load(string path)
        {
            _path = path;
            _rules.Clear();
            _resolvedFor = null;

            // A missing or unreadable file leaves the rule list empty, so Match returns null for
            // every position.
            if (!File.Exists(path))
            {
                DarkFogDirectorPlugin.LogWarn("指令文件不存在，已按「不干预」运行：" + path);
                return;
            }

            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch (Exception e)
            {
                DarkFogDirectorPlugin.LogWarn("读取指令文件失败：" + e.Message);
                return;
            }
            // n counts every physical line, including skipped ones, so the warnings quote real
            // file line numbers.
            int n = 0;
            foreach (string raw in lines)
            {
                n++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
                // The split is made at the first `=>`. For example, `Sol:2 => Alpha!` gives source
                // `Sol:2` and target `Alpha!`.
                int i = line.IndexOf("=>", StringComparison.Ordinal);
                if (i < 0)
                {
                    DarkFogDirectorPlugin.LogWarn(
                        $"第 {n} 行缺少 =>，已跳过：{line}");
                    continue;
                }
                Rule r = new Rule();
                r.RawSource = line.Substring(0, i).Trim();
                string target = line.Substring(i + 2).Trim();
                // 末尾加 ! 表示强制
                if (target.EndsWith("!"))
                {
                    // Only one trailing `!` is removed, and the rest is trimmed, so `Alpha !`
                    // becomes `Alpha`. A target of just `!` becomes empty and is rejected below.
                    r.Force = true;
                    target = target.Substring(0, target.Length - 1).Trim();
                }
                r.RawTarget = target;
                if (r.RawSource.Length == 0 || r.RawTarget.Length == 0)
                {
                    DarkFogDirectorPlugin.LogWarn(
                        $"第 {n} 行源或目标为空，已跳过。");
                    continue;
                }
                _rules.Add(r);
            }

            DarkFogDirectorPlugin.LogInfo($"已载入 {_rules.Count} 条扩张指令：{path}");
        }

        /// <summary>惰性解析当前 GalaxyData 中的名称引用；换新星系时重新解析。</summary>
        internal void EnsureResolved(GalaxyData galaxy)
        {
            if (galaxy == null) return;
            if (ReferenceEquals(_resolvedFor, galaxy)) return;
            _resolvedFor = galaxy;

            foreach (Rule r in _rules)
            {
                // All three fields are reset first so that a rule which fails against a new galaxy
                // does not keep indices from the previous one.
                r.StarIndex = -1;
                r.Orbit = -1;
                r.TargetStar = -1;

                string src = r.RawSource;
                // 末尾的 `:数字` 是轨道号（用于区分同一恒星的多个巢穴）
                int colon = src.LastIndexOf(':');
                // The colon must be past position 0. A non-numeric orbit part is still cut off the
                // source while Orbit stays -1, so `Sol:x` becomes a star-only rule for `Sol`.
                if (colon > 0)
                {
                    string orbitPart = src.Substring(colon + 1).Trim();
                    src = src.Substring(0, colon).Trim();
                    int o;
                    if (int.TryParse(orbitPart, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out o)) r.Orbit = o;
                }

                // ---- 源恒星：数值 AstroId / starIndex / 恒星名 ----
                r.StarIndex = ResolveStarOrAstro(src, galaxy);

                // ---- 目标：数值 AstroId / starIndex / 恒星名 ----
                r.TargetStar = ResolveStarOrAstro(r.RawTarget, galaxy);

                // At most one warning is logged per rule, and a bad source hides a bad target.
                if (r.StarIndex < 0)
                    DarkFogDirectorPlugin.LogWarn(
                        "无法识别源巢穴：" + r.RawSource);
                else if (r.TargetStar < 0)
                    DarkFogDirectorPlugin.LogWarn(
                        "无法识别目标星系：" + r.RawTarget);
            }
        }

        /// <summary>解析令牌为恒星索引：数值 starIndex / AstroId（>= 1000000）/ 恒星名。</summary>
        private static int ResolveStarOrAstro(string token, GalaxyData galaxy)
        {
            token = token.Trim();
            if (token.Length == 0) return -1;

            int num;
            // A numeric token never falls back to name matching, so a star whose name is only
            // digits cannot be referenced by name.
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
            {
                // 优先按 starIndex 解释
                if (num >= 0 && num < galaxy.stars.Length) return num;
                // 否则按 AstroId 解释（>= 1000000）
                if (num >= Director.AstroBase)
                {
                    // The converted value must also be a valid star index, otherwise the token
                    // fails.
                    int si = Director.ToStarIndex(num);
                    if (si >= 0 && si < galaxy.stars.Length) return si;
                }
                return -1;
            }

            // 按名称匹配恒星
            for (int i = 0; i < galaxy.stars.Length; i++)
            {
                // The first star whose name, overrideName or displayName equals the token,
                // ignoring case, is chosen. Null slots are skipped.
                StarData s = galaxy.stars[i];
                if (s == null) continue;
                if (string.Equals(s.name, token, StringComparison.OrdinalIgnoreCase)) return i;
                if (string.Equals(s.overrideName, token, StringComparison.OrdinalIgnoreCase)) return i;
                if (string.Equals(s.displayName, token, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>为给定的巢穴位置匹配规则；优先匹配带轨道号的规则，否则匹配仅指定恒星的规则。</summary>
        internal Rule Match(int starIndex, int orbit)
        {
            // Rules with an unresolved target are ignored. Within each category the last matching
            // rule in the file wins, and an orbit-specific match always beats a star-only one.
            // With `3 => 7` and `3:2 => 9`, Match(3,2) returns the second rule and Match(3,1)
            // returns the first.
            Rule best = null;
            Rule starOnly = null;
            foreach (Rule r in _rules)
            {
                if (r.StarIndex != starIndex) continue;
                if (r.TargetStar < 0) continue;
                if (r.Orbit >= 0 && r.Orbit == orbit) { best = r; continue; }
                if (r.Orbit < 0) starOnly = r;
            }
            return best ?? starOnly;
        }

        /// <summary>是否有任何解析成功的规则。</summary>
        internal bool HasResolvableRule()
        {
            // Meaningful only after EnsureResolved, because before that the index fields have not
            // been set from the galaxy.
            foreach (Rule r in _rules)
                if (r.StarIndex >= 0 && r.TargetStar >= 0) return true;
            return false;
        }
    }
}
