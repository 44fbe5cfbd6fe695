/*
 * Holds one parsed order line: the raw source and target text, a force flag written as a trailing
 * "!", and the resolved star, orbit and target indices, which stay -1 until resolved.
 */
namespace DarkFogDirector
{
    /// <summary>指令簿中的一条指令：`源 => 目标[!]`，名称引用由 RuleBook.EnsureResolved 解析。</summary>
    internal sealed class Rule
    {
        public string RawSource;
        public string RawTarget;
        public bool Force;
        /// <summary>-1 = 未解析或无法识别。</summary>
        public int StarIndex = -1;
        /// <summary>-1 = 该恒星的所有轨道。</summary>
        public int Orbit = -1;
        public int TargetStar = -1;

        public override string ToString()
        {
            return RawSource + " => " + RawTarget + (Force ? "!" : "");
        }
    }
}
