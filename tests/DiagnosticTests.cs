/*
 * Drives the plug-in through scripted scenes and checks the log and HUD lines that the F7, F8 and
 * F9 keys and the stagger meter produce. Each test builds characters with Run commands, acts on
 * them through the indexer or further commands, and matches logged lines by their text.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ParryBosses.Tests
{
    public class DiagnosticTests : PluginTest
    {
        [Fact]
        public void F7LogsEveryBossAndTheCharactersWithin40MetresThenTheStats()
        {
            // Near at 39 m and Away at 41 m lie on either side of the 40-metre limit, while Far,
            // 100 m off, is still logged because every boss is.
            Run("player 0 0", "boss Far 100 0", "mob Near 39 0", "mob Away 41 0", "press F7");
            Assert.Single(Lines("[boss] Far | boss=True"));
            Assert.Single(Lines("  特效内容 hit=[vfx_hit] crit=[vfx_crit]"));
            Assert.Single(Lines("[nearby] Near"));
            Assert.Single(Lines("[nearby] Player"));
            Assert.Empty(Lines("Away"));
            // No stagger has been measured, so the meter's report is its no-samples line.
            Assert.Single(Lines("[僵直测量] 还没有样本"));
            Assert.Single(Lines("[HUD Center] ParryBosses 诊断已写入日志：Boss 1 个 / 附近角色 3 个"));
        }

        [Fact]
        public void F8StaggersTheNearestLivingBossWithin60Metres()
        {
            Run("player 0 0", "boss Dead 5 0", "boss Near 20 0", "boss Far 30 0", "mob Mob 1 0 stagger:1");
            // Dead is the closest boss, but with zero health it is passed over, so Near at 20 m
            // must win over Far at 30 m, and the mob at 1 m is not a candidate.
            this["Dead"].m_health = 0f;
            Run("press F8");
            Assert.True(this["Near"].IsStaggering());
            Assert.False(this["Far"].IsStaggering() || this["Mob"].IsStaggering());
            Run("destroy Near", "destroy Far", "press F8");
            Assert.Single(Lines("[HUD Center] ParryBosses：60 米内没找到 Boss"));
        }

        [Fact]
        public void F9StaggersTheNearestOtherEnemyWithin60Metres()
        {
            // Boss at 1 m is closer than Near but is skipped as a boss, and Away at 61 m lies past
            // the limit.
            Run("player 0 0", "boss Boss 1 0", "mob Near 10 0 stagger:1", "mob Far 20 0 stagger:1", "mob Away 61 0 stagger:1", "press F9");
            Assert.Single(Lines("[force-stagger-mob] Near"));
            Assert.True(this["Near"].IsStaggering());
            Assert.False(this["Far"].IsStaggering() || this["Boss"].IsStaggering() || this["Player"].IsStaggering());
            Run("destroy Near", "destroy Far", "press F9");
            Assert.Single(Lines("[HUD Center] ParryBosses：60 米内没找到非 Boss 敌人"));
        }

        /// <summary>
        /// Takes the first decimal number followed by "s" from the single line holding the text,
        /// parsed with the invariant culture.
        /// </summary>
        private float Seconds(string text) =>
            float.Parse(Regex.Match(Lines(text).Single(), @"(\d+\.\d+)s").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void TheMeterLogsEachMobsAverageTheMedianAndASuggestedStaggerSeconds()
        {
            // Greyling's stagger lasts 1 s and Neck's 2 s. Greyling is staggered again at 1.5 s,
            // after its first stagger has ended, and the last 2 s let both finish. Greyling ends
            // with two samples near 1, Neck with one near 2, and their median is 1.5; the ranges
            // allow for frame slack.
            Run("mob Greyling 0 0 stagger:1", "mob Neck 5 0 stagger:2");
            this["Greyling"].Stagger(UnityEngine.Vector3.zero);
            this["Neck"].Stagger(UnityEngine.Vector3.zero);
            Run("wait 1.5");
            this["Greyling"].Stagger(UnityEngine.Vector3.zero);
            Run("wait 2", "press F7");
            Assert.Single(Lines("[僵直测量] Greyling: 2 次"));
            Assert.InRange(Seconds("[僵直测量] Greyling: "), 1f, 1.02f);
            Assert.InRange(Seconds("[僵直测量] Neck: 1 次"), 2f, 2.02f);
            Assert.InRange(Seconds("的中位数"), 1.5f, 1.52f);
            Assert.Single(Lines("建议 StaggerSeconds = 1.5"));
        }

        [Fact]
        public void TheMeterRecordsNothingWhenOffAndDropsAMobThatNeverStaggers()
        {
            // Greyling has no stagger length, so its animator never enters the stagger state and
            // the timing is dropped once 0.5 s have passed.
            Run("mob Greyling 0 0", "mob Neck 5 0 stagger:1");
            this["Greyling"].Stagger(UnityEngine.Vector3.zero);
            Run("wait 0.6");
            Assert.Single(Lines("[僵直测量] Greyling 0.5s 内未进入 stagger 状态"));
            // With measuring off, Begin returns at once, so Neck's stagger leaves no sample.
            ParryBossesPlugin.CfgMeasure.Value = false;
            this["Neck"].Stagger(UnityEngine.Vector3.zero);
            Run("wait 1.5", "press F7");
            Assert.Single(Lines("[僵直测量] 还没有样本"));
        }
    }
}
