using UnityEngine;
using Xunit;

namespace ParryBosses.Tests
{
    public class StaggerTests : PluginTest
    {
        [Fact]
        public void AParriedBossStaysStaggeredForStaggerSecondsAndAnotherParryRestartsTheTimer()
        {
            Run("boss Eikthyr 0 0", "parry Eikthyr");
            Assert.Single(Lines("Eikthyr 进入僵直 2.0s（来源=Stagger()"));
            Assert.True(this["Eikthyr"].IsStaggering());
            Run("wait 1.5", "parry Eikthyr", "wait 1.5");
            Assert.True(this["Eikthyr"].IsStaggering());
            Run("wait 0.6");
            Assert.False(this["Eikthyr"].IsStaggering());
        }
    }
}
