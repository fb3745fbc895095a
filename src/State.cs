using System.Collections.Generic;
using UnityEngine;

namespace ParryBosses
{
    internal class BossState
    {
        public Character Character;                 // 用引用相等校验，规避 instanceID 被复用
        public bool HasStaggerTrigger;
        public bool Probed;
        public float StaggeredUntil;

        /// <summary>
        /// Zero means no stagger was started. With StaggeredUntil 12.5, the timer is active at
        /// Time.time 12.4 and ends at 12.5.
        /// </summary>
        public bool TimerActive => StaggeredUntil > 0f && Time.time < StaggeredUntil;

        public void Probe(Character c)
        {
            // The result is cached per state. A state replaced after instance ID reuse probes
            // again.
            if (Probed) return;
            // 探测结果每个实例只用一次
            HasStaggerTrigger = ParryBossesPlugin.HasAnimatorTrigger(c, "stagger");
            Probed = true;
        }
    }

    internal class StaggerProbe
    {
        public Character Character;
        public float At;
        public string Label;
    }

    internal class StaggerVisual
    {
        public Character Character;
        public float NextEffectAt;
        public GameObject LightGo;
        public MaterialFlash Flash;
    }

    internal static class BossRegistry
    {
        /// <summary>
        /// Keyed by instance ID, but every lookup also compares the stored reference.
        /// </summary>
        private static readonly Dictionary<int, BossState> States = new Dictionary<int, BossState>();

        public static BossState Get(Character c)
        {
            if (c == null) return null;
            int id = c.GetInstanceID();
            // An entry whose reference differs is overwritten with fresh state.
            if (States.TryGetValue(id, out var s) && s.Character == c) return s;
            s = new BossState { Character = c };
            States[id] = s;
            return s;
        }

        public static BossState Peek(Character c)
        {
            if (c == null) return null;
            return States.TryGetValue(c.GetInstanceID(), out var s) && s.Character == c ? s : null;
        }

        public static void Prune()
        {
            if (States.Count == 0) return;
            // Keys are collected first because removing entries while enumerating the dictionary
            // throws.
            var dead = new List<int>();
            foreach (var kv in States)
                if (kv.Value.Character == null) dead.Add(kv.Key);
            foreach (var k in dead) States.Remove(k);
        }
    }
}
