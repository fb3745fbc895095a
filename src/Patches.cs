using HarmonyLib;
using UnityEngine;

namespace ParryBosses
{
    /// <summary>
    /// Character.Awake 之后校正 Boss。
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class Patch_Character_Awake
    {
        private static void Postfix(Character __instance) => BossSetup.Apply(__instance);
    }

    /// <summary>
    /// Humanoid is patched separately too. A repeated Apply for one instance returns at its Peek
    /// guard.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "Awake")]
    internal static class Patch_Humanoid_Awake
    {
        private static void Postfix(Humanoid __instance) => BossSetup.Apply(__instance);
    }

    /// <summary>
    /// 拦截 Character.Stagger()。
    /// </summary>
    [HarmonyPatch(typeof(Character), "Stagger", new[] { typeof(Vector3) })]
    internal static class Patch_Character_Stagger
    {
        private static void Postfix(Character __instance)
        {
            if (__instance == null) return;

            // 小怪（非 Boss）：交给 meter 记录
            if (!__instance.IsBoss())
            {
                StaggerMeter.Begin(__instance);
                return;
            }

            // Get also creates state for a boss that Awake setup did not register.
            var st = BossRegistry.Get(__instance);
            st.Probe(__instance);

            // Always starts our own stagger at once. Auto defers the decision. Any other value
            // relies on the original animation alone.
            switch (ParryBossesPlugin.CfgFallback.Value)
            {
                case StaggerFallbackMode.Always:
                    ParryBossesPlugin.StartStagger(__instance, "Stagger()");
                    break;
                case StaggerFallbackMode.Auto:
                    // 先尊重原版动画
                    ParryBossesPlugin.ScheduleFallbackCheck(__instance, 0.12f);
                    ParryBossesPlugin.Log.LogInfo($"{__instance.m_name} 被僵直：先交给原版动画（Auto 模式，0.12s 后验证）");
                    break;
                default:
                    ParryBossesPlugin.Log.LogInfo($"{__instance.m_name} 被僵直：仅原版动画（Fallback=Never）");
                    break;
            }
        }
    }

    /// <summary>
    /// 我们自己定义的 Boss 僵直状态期间（TimerActive=true），强制报告 IsStaggering()==true。
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
    internal static class Patch_Character_IsStaggering
    {
        private static bool Prefix(Character __instance, ref bool __result)
        {
            var st = BossRegistry.Peek(__instance);
            // No registered state means the original IsStaggering result is kept.
            if (st == null) return true;
            if (st.TimerActive)
            {
                __result = true;
                // Skipping the original keeps our stagger timer from being overridden while it
                // runs.
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// 拦截 Boss 的 "stagger" 触发器：Animator 上不存在该 trigger 时跳过，并按配置改发替代 trigger；其他触发器正常放行。
    /// </summary>
    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    internal static class Patch_ZSyncAnimation_RPC_SetTrigger
    {
        private static bool Prefix(ZSyncAnimation __instance, string name)
        {
            if (__instance == null || string.IsNullOrEmpty(name) || name != "stagger") return true;

            var c = __instance.GetComponent<Character>();
            if (c == null || !c.IsBoss()) return true;

            // A boss whose Animator has the trigger keeps the normal RPC path.
            if (ParryBossesPlugin.HasAnimatorTrigger(c, "stagger")) return true;

            string sub = ParryBossesPlugin.CfgSubstituteTrigger.Value;
            if (!string.IsNullOrEmpty(sub))
            {
                var animator = ParryBossesPlugin.GetAnimator(c);
                if (animator != null)
                {
                    // The substitute is fired only if the Animator declares it as a trigger, so a
                    // missing parameter is never set.
                    foreach (var p in animator.parameters)
                    {
                        if (p.type == AnimatorControllerParameterType.Trigger && p.name == sub)
                        {
                            animator.SetTrigger(sub);
                            break;
                        }
                    }
                }
            }
            // The original RPC is skipped even when no substitute was fired.
            return false;
        }
    }
}
