/*
 * Checks that the rule book parses expansion orders, skips comment and blank lines, warns about
 * malformed lines, resolves star names and numbers to indices, and matches rules by star and
 * orbit.
 */
using Xunit;

namespace DarkFogDirector.Tests
{
    public sealed class RuleBookTests : PluginTest
    {
        public RuleBookTests(PluginFixture fixture) : base(fixture) { }

        [Fact]
        public void OrdersAreParsedResolvedAndBadLinesWarned()
        {
            // The three stars get indices 0, 1 and 2, which the orders below use by name or by
            // number.
            Run("star Alpha MainSeqStar", "star Beta GiantStar", "star Gamma WhiteDwarf", "game");
            string log = Orders(
                "# comment => Beta",
                "// comment",
                "Alpha => gamma",
                "1 => 2!",
                "1000010:1 => Alpha",
                "no arrow here",
                "Beta => !",
                "",
                "Nowhere => Alpha");
            Assert.Contains("第 6 行缺少 =>", log);
            Assert.Contains("第 7 行源或目标为空", log);
            Assert.Contains("已载入 4 条扩张指令", log);

            // After resolution, the name "gamma" matches Gamma regardless of case. An unknown name
            // gives -1, a trailing "!" sets Force, and an orbit of -1 stands for any orbit.
            Director.Rules.EnsureResolved(Sector.galaxy);
            var rules = Director.Rules.All;
            Assert.Equal(new[] { 0, 1, 1, -1 }, new[] { rules[0].StarIndex, rules[1].StarIndex, rules[2].StarIndex, rules[3].StarIndex });
            Assert.Equal(new[] { 2, 2, 0 }, new[] { rules[0].TargetStar, rules[1].TargetStar, rules[2].TargetStar });
            Assert.Equal(new[] { -1, -1, 1 }, new[] { rules[0].Orbit, rules[1].Orbit, rules[2].Orbit });
            Assert.Equal(new[] { false, true, false }, new[] { rules[0].Force, rules[1].Force, rules[2].Force });

            // For star 1, orbit 1 picks the orbit-specific rule, while orbit 0 falls back to the
            // any-orbit rule. Star 2 has no rule, so it returns null.
            Assert.Same(rules[2], Director.Rules.Match(1, 1));
            Assert.Same(rules[1], Director.Rules.Match(1, 0));
            Assert.Same(rules[0], Director.Rules.Match(0, 5));
            Assert.Null(Director.Rules.Match(2, 0));
        }
    }
}
