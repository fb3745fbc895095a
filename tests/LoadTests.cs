/*
 * Checks that loading writes a config file with its sections, descriptions, ranges and keys, and
 * that edits to that file are read back on the next Load.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ParryBosses.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void LoadWritesTheConfigReadsUserEditsBackAndFindsEveryTarget()
        {
            string cfg = Path.Combine(Root, "config", ParryBossesPlugin.PluginGuid + ".cfg");
            string text = File.ReadAllText(cfg);
            Assert.Contains("[1-核心]", text);
            Assert.Contains("# Boss 被弹反后的僵直时长（秒）。", text);
            // The "\n" on both sides shows that the range comment sits directly above the key
            // line.
            Assert.Contains("# Acceptable value range: From 0.1 to 10\nStaggerSeconds = 2\n", text);
            Assert.Contains("DumpKey = F7", text);
            Assert.Equal(5, Lines("  目标 ").Count(l => l.EndsWith(": OK")));
            Assert.Empty(Lines("注意：StaggerFallback"));

            // 50 exceeds the range's maximum of 10, so binding clamps it and the save that follows
            // writes 10 back.
            File.WriteAllText(cfg, text.Replace("StaggerSeconds = 2", "StaggerSeconds = 50")
                .Replace("StaggerFallback = Always", "StaggerFallback = Auto").Replace("DumpKey = F7", "DumpKey = F6"));
            Load(new Example.Host());

            Assert.Equal(10f, ParryBossesPlugin.CfgStaggerSeconds.Value);
            Assert.Equal(StaggerFallbackMode.Auto, ParryBossesPlugin.CfgFallback.Value);
            Assert.Equal(KeyCode.F6, ParryBossesPlugin.CfgDumpKey.Value.MainKey);
            // Switching StaggerFallback from Always to Auto brings up the warning that was absent
            // before.
            Assert.Single(Lines("注意：StaggerFallback=Auto"));
            Assert.Contains("StaggerSeconds = 10\n", File.ReadAllText(cfg));
        }
    }
}
