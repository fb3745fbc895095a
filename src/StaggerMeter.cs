/*
 * Times the game's own stagger for characters passed to Begin and turns the timings into a
 * suggested StaggerSeconds. Begin stamps a start time. Update, called once a frame, marks a timing
 * as entered when the raw animator first reports staggering. It closes the timing on the first
 * later frame that does not, and files the elapsed seconds under the character's m_name. DumpStats
 * logs each name's average and the median of those averages.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ParryBosses
{
    /// <summary>
    /// Measures how long the game's own stagger animation lasts for non-bosses (MeasureStaggerDurations),
    /// so that StaggerSeconds can be set to match. Runs on the main thread from the plug-in's Update.
    /// </summary>
    internal static class StaggerMeter
    {
        /// <summary>
        /// A character that has not entered its stagger state this long after Begin is dropped.
        /// </summary>
        private const float EnterGrace = 0.5f;

        /// <summary>
        /// One pending measurement; Entered turns true on the first frame the animator is seen in
        /// its stagger state.
        /// </summary>
        private class Timing
        {
            public Character Character;
            public float Start;
            public bool Entered;
        }

        private static readonly List<Timing> Active = new List<Timing>();
        /// <summary>
        /// Seconds are kept per m_name, so characters that share a name pool their samples.
        /// </summary>
        private static readonly Dictionary<string, List<float>> Samples = new Dictionary<string, List<float>>();

        public static void Begin(Character c)
        {
            if (!ParryBossesPlugin.CfgMeasure.Value || c == null) return;
            // A new stagger restarts the timing of the same character.
            Active.RemoveAll(t => t.Character == c);
            Active.Add(new Timing { Character = c, Start = Time.time });
        }

        public static void Update()
        {
            // Walks backwards so that RemoveAt does not shift the entries still to be visited.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Timing t = Active[i];
                // A destroyed character compares equal to null, so its timing is dropped.
                if (t.Character == null)
                {
                    Active.RemoveAt(i);
                    ParryBossesPlugin.Log.LogInfo($"[僵直测量] {t.Character.m_name} 已销毁，放弃本次测量");
                }
                else if (ParryBossesPlugin.RawAnimatorStaggering(t.Character))
                {
                    t.Entered = true;
                }
                else if (t.Entered)
                {
                    Active.RemoveAt(i);
                    // Measured from Begin to the first frame after the stagger has ended, so a
                    // sample can run up to one frame long.
                    float seconds = Time.time - t.Start;
                    if (!Samples.TryGetValue(t.Character.m_name, out var list))
                        Samples[t.Character.m_name] = list = new List<float>();
                    list.Add(seconds);
                    ParryBossesPlugin.Log.LogInfo($"[僵直测量] {t.Character.m_name} 原版僵直 {seconds:0.00}s（第 {list.Count} 次）");
                }
                else if (Time.time - t.Start > EnterGrace)
                {
                    Active.RemoveAt(i);
                    ParryBossesPlugin.Log.LogInfo($"[僵直测量] {t.Character.m_name} {EnterGrace}s 内未进入 stagger 状态，放弃本次测量");
                }
            }
        }

        public static void DumpStats()
        {
            if (Samples.Count == 0)
            {
                ParryBossesPlugin.Log.LogInfo("[僵直测量] 还没有样本：对小怪按 F9 触发僵直，等它恢复后再按 F7");
                return;
            }
            var averages = new List<float>();
            foreach (var kv in Samples)
            {
                float average = kv.Value.Average();
                averages.Add(average);
                ParryBossesPlugin.Log.LogInfo($"[僵直测量] {kv.Key}: {kv.Value.Count} 次，平均 {average:0.00}s");
            }
            averages.Sort();
            int n = averages.Count;
            // Each name counts once, whatever its sample count: averages 1.0 and 2.0 give (1.0 +
            // 2.0) / 2 = 1.5, and 1.0, 1.5, 2.0 give the middle value, 1.5.
            float median = n % 2 == 1 ? averages[n / 2] : (averages[n / 2 - 1] + averages[n / 2]) / 2f;
            ParryBossesPlugin.Log.LogInfo($"[僵直测量] 跨 {n} 个角色的中位数 {median:0.00}s → 建议 StaggerSeconds = {median:0.0}");
        }
    }
}
