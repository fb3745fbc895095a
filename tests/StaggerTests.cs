/*
 * Exercises the boss stagger feature end to end: each test adjusts plugin settings, drives a
 * scripted scene through Run commands (spawn, parry, wait, destroy), then checks character flags,
 * animator state, attached child objects and the log lines that Lines matches. Wait lengths are
 * chosen around the 2.0s stagger timer, so each assertion lands just before or just after the
 * timer ends.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ParryBosses.Tests
{
    public class StaggerTests : PluginTest
    {
        /// <summary>
        /// Returns the names of the named character's direct children in hierarchy order, so tests
        /// can check which effects and lights are attached.
        /// </summary>
        private string[] Children(string name)
        {
            Transform t = this[name].transform;
            return Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i).gameObject.name).ToArray();
        }

        [Fact]
        public void ABossIsSetUpOnceOnSpawnAndAMobIsLeftAlone()
        {
            Run("boss Eikthyr 0 0", "mob Greyling 5 5");
            // Single shows that boss setup is logged exactly once, even though the boss stays in
            // the scene.
            Assert.Single(Lines("[boss-awake] Eikthyr"));
            Assert.True(this["Eikthyr"].m_staggerWhenBlocked);
            Assert.Equal(0f, this["Eikthyr"].m_staggerDamageFactor);
            Assert.False(this["Greyling"].m_staggerWhenBlocked);
            Assert.Empty(Lines("Greyling"));
        }

        [Fact]
        public void BossSetupFollowsForceStaggerWhenBlockedAndBossStaggerDamageFactor()
        {
            ParryBossesPlugin.CfgForceStaggerWhenBlocked.Value = false;
            ParryBossesPlugin.CfgBossStaggerDamageFactor.Value = 0.3f;
            Run("boss Eikthyr 0 0", "parry Eikthyr");
            Assert.False(this["Eikthyr"].m_staggerWhenBlocked);
            Assert.Equal(0.3f, this["Eikthyr"].m_staggerDamageFactor);
            // With forced stagger-when-blocked turned off, a parry must produce no stagger log
            // line at all.
            Assert.Empty(Lines("进入僵直"));
        }

        [Fact]
        public void AParriedBossStaysStaggeredForStaggerSecondsAndAnotherParryRestartsTheTimer()
        {
            Run("boss Eikthyr 0 0", "parry Eikthyr");
            Assert.Single(Lines("Eikthyr 进入僵直 2.0s（来源=Stagger()"));
            Assert.True(this["Eikthyr"].IsStaggering());
            // The second parry at 1.5s restarts the 2.0s timer, so at 3.0s the boss still has 0.5s
            // left, and the following 0.6s wait takes it past the end.
            Run("wait 1.5", "parry Eikthyr", "wait 1.5");
            Assert.True(this["Eikthyr"].IsStaggering());
            Run("wait 0.6");
            Assert.False(this["Eikthyr"].IsStaggering());
        }

        [Fact]
        public void AutoStartsTheTimerOnlyWithoutTheGamesStaggerStateAndNeverLeavesItToTheGame()
        {
            ParryBossesPlugin.CfgFallback.Value = StaggerFallbackMode.Auto;
            ParryBossesPlugin.CfgForceStaggerWhenBlocked.Value = true;
            // Moder has no stagger state, while Yagluth is spawned with one (stagger:1); that
            // difference decides whether Auto starts the plugin's own timer.
            Run("boss Moder 0 0", "boss Yagluth 0 5 stagger:1", "parry Moder", "parry Yagluth");
            Assert.False(this["Moder"].IsStaggering());
            // 0.15s is when the first check fires, matching the +0.15s probe label in the diagnose
            // test.
            Run("wait 0.15");
            Assert.Single(Lines("Moder：Auto 模式自愈"));
            Assert.Single(Lines("Yagluth：原版动画已进入 stagger 状态"));
            Run("wait 1");
            Assert.True(this["Moder"].IsStaggering());
            // Yagluth is left to its own animation, so no plugin timer runs for it and
            // IsStaggering is false after one second.
            Assert.False(this["Yagluth"].IsStaggering());

            // Never mode starts no timer at all, so even a boss without a stagger state is not
            // reported as staggering.
            ParryBossesPlugin.CfgFallback.Value = StaggerFallbackMode.Never;
            Run("boss Bonemass 0 9", "parry Bonemass", "wait 0.5");
            Assert.False(this["Bonemass"].IsStaggering());
            Assert.Single(Lines("Bonemass 被僵直：仅原版动画"));
        }

        [Fact]
        public void TheStaggerTriggerOfABossWithoutItIsReplacedBySubstituteTriggerWhenDeclared()
        {
            ParryBossesPlugin.CfgSubstituteTrigger.Value = "hit";
            Run("boss Elder 0 0 hit:0.5", "boss Queen 0 5 stagger:2 hit:0.5", "boss Fader 0 9 block:1", "mob Neck 9 0 stagger:1 hit:0.5");
            // Stagger is called directly on every character, without going through the parry
            // command.
            foreach (string name in new[] { "Elder", "Queen", "Fader", "Neck" }) this[name].Stagger(Vector3.zero);
            Animator elder = this["Elder"].GetComponent<Animator>(), fader = this["Fader"].GetComponent<Animator>();
            // Elder has no stagger state but has a hit state, so it plays the hit tag instead.
            // Fader has neither state, so its tag hash stays 0.
            Assert.Equal(ZSyncAnimation.GetHash("hit"), elder.GetCurrentAnimatorStateInfo(0).tagHash);
            Assert.Equal(0, fader.GetCurrentAnimatorStateInfo(0).tagHash);
            // Queen and Neck have their own stagger state, so nothing is substituted, whether the
            // character is a boss or a mob.
            Assert.True(ParryBossesPlugin.RawAnimatorStaggering(this["Queen"]));
            Assert.True(ParryBossesPlugin.RawAnimatorStaggering(this["Neck"]));
        }

        [Fact]
        public void AStaggerShowsEffectsTextLightAndHudUntilItsTimerEnds()
        {
            Run("boss Eikthyr 0 0", "parry Eikthyr");
            Assert.Single(Lines("[floating text Bonus at (0.00, 2.00, 0.00)] STAGGER!"));
            Assert.Single(Lines("[HUD TopLeft] Eikthyr 进入僵直 2.0s"));
            Light light = this["Eikthyr"].GetComponentsInChildren<Light>().Single();
            Assert.Equal(8f, light.range);
            Run("wait 1");
            // After one second three hit effects are attached, showing that hit effects keep being
            // added while the stagger lasts.
            Assert.Equal(new[] { "vfx_crit(Clone)", "ParryBosses_StaggerLight", "vfx_hit(Clone)", "vfx_hit(Clone)", "vfx_hit(Clone)" }, Children("Eikthyr"));
            Run("wait 1.1");
            // Unity's overloaded == reports a destroyed Light as null, so this checks that the
            // light was removed when the timer ended.
            Assert.True(light == null);
            Assert.Equal(6, Children("Eikthyr").Count(n => n == "vfx_hit(Clone)"));
        }

        [Fact]
        public void ADestroyedBossHasItsStatePrunedAndItsProbesDropped()
        {
            Run("boss Eikthyr 0 0", "parry Eikthyr", "wait 0.5", "destroy Eikthyr", "wait 5.1");
            // Reads BossRegistry's private static States dictionary through reflection; it must be
            // empty once the destroyed boss has been pruned.
            var states = (IDictionary)typeof(BossRegistry).GetField("States", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Empty(states);
            // The boss is destroyed at 0.5s, before its +0.60s probe is due, so that probe must
            // never log.
            Assert.Empty(Lines("[僵直验证 +0.60s]"));
        }

        [Fact]
        public void DiagnosticProbesLogTheStaggerOnlyWithDiagnoseStaggerOn()
        {
            Run("boss Eikthyr 0 0", "parry Eikthyr", "wait 0.7");
            Assert.Single(Lines("[僵直验证 +0.15s] Eikthyr | IsStaggering(经补丁)=True | 计时器生效=True"));
            Assert.Single(Lines("[僵直验证 +0.60s] Eikthyr"));
            ParryBossesPlugin.CfgDiagnose.Value = false;
            Run("parry Eikthyr", "wait 0.7");
            // With diagnose off, the second parry logs no new probe, so the count stays at one.
            Assert.Single(Lines("[僵直验证 +0.60s] Eikthyr"));
        }
    }
}
