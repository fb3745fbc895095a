using UnityEngine;

namespace ParryBosses
{
    /// <summary>
    /// Runs from both Awake postfixes, so it must tolerate being called more than once for the same
    /// boss.
    /// </summary>
    internal static class BossSetup
    {
        /// <summary>
        /// 只处理 Boss：建立状态（输出 boss-awake），按配置强制 m_staggerWhenBlocked，
        /// 并把 m_staggerDamageFactor 设为配置值（配置为负时不改）。
        /// </summary>
        public static void Apply(Character c)
        {
            if (c == null || !c.IsBoss()) return;

            // 只有 Boss 需要计量 + 强制僵直表现 + 能力注册
            if (BossRegistry.Peek(c) != null) return;  // 已建状态，别重复输出
            // Creating the state here makes later calls return at the Peek guard. This keeps setup
            // and logging to the first call.
            BossRegistry.Get(c);
            ParryBossesPlugin.LogBasic(c, "boss-awake");

            // 1) force flag（可关）
            if (ParryBossesPlugin.CfgForceStaggerWhenBlocked.Value && !c.m_staggerWhenBlocked)
            {
                c.m_staggerWhenBlocked = true;
                ParryBossesPlugin.Log.LogInfo($"  -> {c.m_name}: m_staggerWhenBlocked false -> true");
            }

            // 2) 眩晕阈值系数
            float sdf = ParryBossesPlugin.CfgBossStaggerDamageFactor.Value;
            // A negative setting leaves the factor untouched. The 0.0001 tolerance skips the write
            // and log when the value already matches.
            if (sdf >= 0f && Mathf.Abs(c.m_staggerDamageFactor - sdf) > 0.0001f)
            {
                ParryBossesPlugin.Log.LogInfo($"  -> {c.m_name}: m_staggerDamageFactor {c.m_staggerDamageFactor} -> {sdf}");
                c.m_staggerDamageFactor = sdf;
            }
        }
    }
}
