using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ParryBosses.Example
{
    /// <summary>
    /// Does the host's part that BepInEx and the game do in a real run: loads the plug-in, spawns
    /// characters, runs frames and presses keys. The tests drive the plug-in through it too.
    /// </summary>
    public class Host
    {
        public const float FrameSeconds = 1f / 60f;

        public readonly Dictionary<string, Character> Characters = new Dictionary<string, Character>();
        private GameObject _pluginObject;

        /// <summary>Creates the plug-in on a GameObject with BepInEx's root at the given folder, and calls its Awake.</summary>
        public void Load(string bepInExRoot)
        {
            Paths.BepInExRootPath = bepInExRoot;
            _pluginObject = new GameObject("BepInEx_Manager");
            _pluginObject.AddComponent<ParryBossesPlugin>();
            _pluginObject.SendMessage("Awake");
        }

        /// <summary>
        /// A character at (x, 0, z) as the game's prefab would give it: a Player for kind "player",
        /// else a Humanoid (a boss for kind "boss") with blocked-stagger off, one renderer and hit and
        /// crit effects. Its animator has only the given triggers, each "name:seconds".
        /// </summary>
        public Character Spawn(string kind, string name, float x, float z, params string[] triggers)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, z);
            Animator animator = go.AddComponent<Animator>();
            foreach (string t in triggers)
            {
                string[] parts = t.Split(':');
                animator.AddTrigger(parts[0], Number(parts[1]));
            }
            go.AddComponent<ZSyncAnimation>();
            var material = new Material(name + "_body");
            material.SetColor("_Color", new Color(0.5f, 0.5f, 0.5f));
            material.SetColor("_EmissionColor", Color.black);
            go.AddComponent<Renderer>().sharedMaterials = new[] { material };

            Character c = kind == "player" ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
            c.m_name = name;
            c.m_boss = kind == "boss";
            c.m_faction = kind == "player" ? Character.Faction.Players : c.m_boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
            c.m_staggerWhenBlocked = false;
            c.m_staggerDamageFactor = 0f;
            c.m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("vfx_hit") } };
            c.m_critHitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("vfx_crit") } };
            go.SendMessage("Awake");
            if (kind == "player") Player.m_localPlayer = (Player)c;
            Characters[name] = c;
            return c;
        }

        /// <summary>Runs frames of 1/60 s for the given time, each calling the plug-in's Update.</summary>
        public void Wait(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--) Frame();
        }

        /// <summary>The key is down for one frame.</summary>
        public void Press(KeyCode key)
        {
            Input.KeysDown.Add(key);
            Frame();
            Input.KeysDown.Clear();
        }

        private void Frame()
        {
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            _pluginObject.SendMessage("Update");
        }

        /// <summary>One command line; an unknown command or name throws.</summary>
        public void Run(string line)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            switch (w[0])
            {
                case "boss":
                case "mob":
                    Spawn(w[0], w[1], Number(w[2]), Number(w[3]), w.Skip(4).ToArray());
                    break;
                case "player":
                    Spawn("player", "Player", Number(w[1]), Number(w[2]));
                    break;
                case "parry":
                    Character attacker = Find(w[1]);
                    // A successful parry staggers the attacker only when it can be staggered by a block.
                    if (attacker.m_staggerWhenBlocked) attacker.Stagger(Vector3.zero);
                    else Console.WriteLine($"{attacker.m_name}: m_staggerWhenBlocked is false, the parry does not stagger it");
                    break;
                case "press":
                    Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                    break;
                case "wait":
                    Wait(Number(w[1]));
                    break;
                case "show":
                    Show(Find(w[1]));
                    break;
                case "destroy":
                    UnityEngine.Object.Destroy(Find(w[1]).gameObject);
                    Characters.Remove(w[1]);
                    break;
                default:
                    throw new ArgumentException("unknown command: " + w[0]);
            }
        }

        private Character Find(string name)
        {
            if (Characters.TryGetValue(name, out Character c)) return c;
            throw new ArgumentException("no character named " + name);
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static void Show(Character c)
        {
            Console.WriteLine($"{c.m_name} @t={Time.time:0.00}: IsStaggering={c.IsStaggering()} " +
                              $"m_staggerWhenBlocked={c.m_staggerWhenBlocked} m_staggerDamageFactor={c.m_staggerDamageFactor}");
            var children = new List<string>();
            for (int i = 0; i < c.transform.childCount; i++) children.Add(c.transform.GetChild(i).gameObject.name);
            Console.WriteLine("  children: " + string.Join(", ", children.GroupBy(n => n).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
            Renderer r = c.GetComponent<Renderer>();
            foreach (Material m in r.sharedMaterials)
                Console.WriteLine($"  material {m.name}: _Color={m.GetColor("_Color")} _EmissionColor={m.GetColor("_EmissionColor")}");
            if (!r.HasPropertyBlock()) return;
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            Console.WriteLine($"  property block: _Color={block.GetColor("_Color")} _EmissionColor={block.GetColor("_EmissionColor")}");
        }
    }
}
