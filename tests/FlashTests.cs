/*
 * Checks the two ways a parried boss is flashed: through the renderer's property block, and
 * through material instances swapped into sharedMaterials. Each is cleared or restored once the
 * flash is over.
 */
using UnityEngine;
using Xunit;

namespace ParryBosses.Tests
{
    public class FlashTests : PluginTest
    {
        [Fact]
        public void PropertyBlockModeFlashesThroughTheBlockAndClearsItAtTheEnd()
        {
            Run("boss Eikthyr 0 0", "parry Eikthyr", "wait 0.5");
            Renderer r = this["Eikthyr"].GetComponent<Renderer>();
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            // Mid-flash the block's tint differs from the material's own colour and carries a red
            // glow.
            Assert.NotEqual(r.sharedMaterials[0].GetColor("_Color"), block.GetColor("_Color"));
            Assert.True(block.GetColor("_EmissionColor").r > 0f);
            // After 2.1 s in all the flash has ended and the block has been cleared.
            Run("wait 1.6");
            Assert.False(r.HasPropertyBlock());
        }

        [Fact]
        public void MaterialModeFlashesInstancesScaledByStrengthAndPutsTheOriginalsBack()
        {
            ParryBossesPlugin.CfgFlashMode.Value = FlashMode.Material;
            ParryBossesPlugin.CfgFlashStrength.Value = 4f;
            Run("boss Eikthyr 0 0");
            Renderer r = this["Eikthyr"].GetComponent<Renderer>();
            Material original = r.sharedMaterials[0];
            Run("parry Eikthyr", "wait 0.5");
            Material instance = r.sharedMaterials[0];
            Assert.NotSame(original, instance);
            // The tint is 0.5 grey pulsed toward a colour whose red is 1, the glow that colour x strength x pulse.
            float pulse = (instance.GetColor("_Color").r - 0.5f) / 0.5f;
            Assert.InRange(pulse, 0.001f, 1f);
            Assert.Equal(4f * pulse, instance.GetColor("_EmissionColor").r, 3);
            Run("wait 1.6");
            Assert.Same(original, r.sharedMaterials[0]);
            // The instance has been destroyed, so Unity-style equality makes it compare equal to
            // null.
            Assert.True(instance == null);
            // The original's grey is unchanged, so only the instance was tinted.
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f), original.GetColor("_Color"));
        }
    }
}
