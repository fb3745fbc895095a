using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ParryBosses.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParryBosses.Tests
{
    /// <summary>
    /// Each test loads the plug-in as the example does, into a fresh BepInEx folder (so the config
    /// is the default one), with the characters and the plug-in's state of earlier tests gone, and
    /// reads what the plug-in and the game print.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly Host Host = new Host();
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "parrybosses-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        protected PluginTest()
        {
            foreach (Character c in Character.GetAllCharacters())
                if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            Character.GetAllCharacters().Clear();
            Player.m_localPlayer = null;
            foreach (FieldInfo f in typeof(ParryBossesPlugin).Assembly.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic)))
            {
                object v = f.GetValue(null);
                (v as IList)?.Clear();
                (v as IDictionary)?.Clear();
            }
            Console.SetOut(_out);
            Load(Host);
        }

        /// <summary>Loads a plug-in with the patches of an earlier one undone, as a new game start would be.</summary>
        protected void Load(Host host)
        {
            new Harmony(ParryBossesPlugin.PluginGuid).UnpatchAll(ParryBossesPlugin.PluginGuid);
            host.Load(Root);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.Delete(Root, true);
        }

        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
        }

        /// <summary>The printed lines that contain the text.</summary>
        protected string[] Lines(string text) =>
            _out.ToString().Split('\n').Where(l => l.Contains(text)).ToArray();

        protected Character this[string name] => Host.Characters[name];
    }
}
