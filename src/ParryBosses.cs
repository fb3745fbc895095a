/*
 * Makes bosses stagger when parried, with visual feedback and diagnostic tools around that
 * stagger. Awake binds all settings, applies every Harmony patch in the assembly and logs whether
 * the patched game methods resolve. StartStagger is the entry point: it sets a StaggeredUntil time
 * on the character's BossState and registers a StaggerVisual that RunVisuals keeps alive
 * (repeating sparks, pulsing flash) while the state's TimerActive holds, tearing it down
 * afterwards. The static Probes list holds delayed checks that RunProbes either logs or, for
 * AUTO-CHECK entries, turns into a timer stagger when the animator never entered a stagger-tagged
 * state. Update drives all of this each frame and also polls the dump and force-stagger hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ParryBosses
{
    /// <summary>
    /// The GUID also serves as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ParryBossesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "prilavel.valheim.parrybosses";
        public const string PluginName = "Parry Bosses";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Static so the static helpers can log; it stays null until Awake runs, so nothing here
        /// may log earlier.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry is bound in Awake and stays null before that; the code reads .Value at each
        /// use rather than caching it, so a changed value applies from the next use.
        /// </summary>
        internal static ConfigEntry<bool> CfgForceStaggerWhenBlocked;
        internal static ConfigEntry<StaggerFallbackMode> CfgFallback;
        internal static ConfigEntry<float> CfgStaggerSeconds;
        internal static ConfigEntry<string> CfgSubstituteTrigger;
        internal static ConfigEntry<float> CfgBossStaggerDamageFactor;
        internal static ConfigEntry<bool> CfgHudOnStagger;
        internal static ConfigEntry<bool> CfgParticles;
        internal static ConfigEntry<float> CfgParticleInterval;
        internal static ConfigEntry<bool> CfgCritEffect;
        internal static ConfigEntry<bool> CfgFloatingText;
        internal static ConfigEntry<string> CfgFloatingTextString;
        internal static ConfigEntry<bool> CfgLight;
        internal static ConfigEntry<float> CfgLightRange;
        internal static ConfigEntry<bool> CfgMaterialFlash;
        internal static ConfigEntry<FlashMode> CfgFlashMode;
        internal static ConfigEntry<float> CfgFlashStrength;
        internal static ConfigEntry<bool> CfgDiagnose;
        internal static ConfigEntry<bool> CfgMeasure;
        internal static ConfigEntry<KeyboardShortcut> CfgDumpKey;
        internal static ConfigEntry<KeyboardShortcut> CfgForceKey;
        internal static ConfigEntry<KeyboardShortcut> CfgForceMobKey;

        /// <summary>
        /// Pending delayed checks, shared by all callers and drained by RunProbes from the back.
        /// </summary>
        private static readonly List<StaggerProbe> Probes = new List<StaggerProbe>();
        /// <summary>
        /// Active stagger visuals; StartStagger and EnsureLight look up an entry with Find before
        /// adding one, so each keeps a character to a single entry.
        /// </summary>
        private static readonly List<StaggerVisual> Visuals = new List<StaggerVisual>();
        /// <summary>
        /// Seconds accumulated since the last BossRegistry.Prune call.
        /// </summary>
        private float _pruneTimer;

        private void Awake()
        {
            // Assigned first because VerifyTargets and the log lines below depend on it.
            Log = Logger;

            CfgForceStaggerWhenBlocked = Config.Bind("1-核心", "ForceStaggerWhenBlocked", true,
                "把 Boss 的 m_staggerWhenBlocked 强制设为 true（原版 Eikthyr 实测本来就是 true，属保险项）。");
            CfgFallback = Config.Bind("1-核心", "StaggerFallback", StaggerFallbackMode.Always,
                "Always = 每次 Boss 被僵直都用计时器把 IsStaggering() 拉成 true（推荐）；" +
                "Auto = 先让原版动画试，0.12 秒后若动画状态仍未进入 stagger 就自动补计时器；" +
                "Never = 只用原版。");
            // The range makes BepInEx clamp the value to 0.1–10 seconds.
            CfgStaggerSeconds = Config.Bind("1-核心", "StaggerSeconds", 2f,
                new ConfigDescription(
                    "Boss 被弹反后的僵直时长（秒）。默认 2.0 —— 所有 Boss 统一 2 秒；僵直期间不能移动/攻击，并承受 2 倍伤害。" +
                    "（参考：原版小怪众数 1.5s，训练假人 3.0s，Fader/The Queen 自带僵直动画也是 2.0s）",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            CfgSubstituteTrigger = Config.Bind("2-表现", "SubstituteTrigger", "",
                "Boss 没有 stagger 触发器时改播的动画触发器；留空 = 不播（Boss 通常连 hit 都没有）。");
            CfgHudOnStagger = Config.Bind("2-表现", "HudOnStagger", true,
                "僵直触发时屏幕左上角显示一行提示。");
            CfgCritEffect = Config.Bind("2-表现", "StaggerCritEffect", true,
                "僵直开始时在 Boss 身上播放暴击/重击特效（m_critHitEffects），即 2 倍伤害的那个特效。");
            CfgParticles = Config.Bind("2-表现", "StaggerParticles", true,
                "僵直期间每隔一段时间在 Boss 身上重复播放受击特效（m_hitEffects），形成持续的火花。");
            CfgParticleInterval = Config.Bind("2-表现", "StaggerParticleInterval", 0.3f,
                new ConfigDescription("重复特效的间隔（秒）。", new AcceptableValueRange<float>(0.05f, 3f)));
            CfgFloatingText = Config.Bind("2-表现", "StaggerFloatingText", true,
                "僵直开始时在 Boss 头顶弹出漂浮文字（橙色），便于一眼看出触发了僵直。");
            CfgFloatingTextString = Config.Bind("2-表现", "StaggerFloatingTextString", "STAGGER!",
                "漂浮文字内容。Boss 字体不含中文，建议用英文，避免出现方块。");
            CfgLight = Config.Bind("2-表现", "StaggerLight", true,
                "僵直期间给 Boss 挂一盏暖色点光（闪光），让僵直在视觉上非常明显。");
            CfgLightRange = Config.Bind("2-表现", "StaggerLightRange", 8f,
                new ConfigDescription("点光半径。", new AcceptableValueRange<float>(1f, 40f)));
            CfgMaterialFlash = Config.Bind("2-表现", "StaggerMaterialFlash", true,
                "僵直期间给 Boss 做材质闪烁（发光 + 颜色脉冲），比点光更醒目。会实例化一份材质并在僵直结束后恢复原值、销毁副本。");
            CfgFlashStrength = Config.Bind("2-表现", "StaggerFlashStrength", 2f,
                new ConfigDescription("材质发光强度（仅当材质有 _EmissionColor 时有效）。", new AcceptableValueRange<float>(0f, 8f)));
            CfgFlashMode = Config.Bind("2-表现", "StaggerFlashMode", FlashMode.PropertyBlock,
                "PropertyBlock = 用 MaterialPropertyBlock 覆盖 _Color/_EmissionColor（最安全，推荐）；" +
                "Material = 实例化材质后改色（发光更明显；结束时会先把渲染器材质引用还原成原始共享材质，再销毁实例）。");
            CfgBossStaggerDamageFactor = Config.Bind("3-可选", "BossStaggerDamageFactor", -1f,
                "小于 0 = 不改动（原版 Boss 为 0）。设为 0.3 之类可让 Boss 也吃普通伤害累积僵直。");
            CfgDiagnose = Config.Bind("9-诊断", "DiagnoseStagger", true,
                "僵直后 +0.15s / +0.6s 采样 IsStaggering 与动画状态标签写入日志。");
            CfgMeasure = Config.Bind("9-诊断", "MeasureStaggerDurations", true,
                "测量原版动画的真实僵直时长：对小怪/自己按 F9 各试 2~3 次，日志会给出每个角色的平均时长、跨角色中位数和建议的 StaggerSeconds 值。");
            CfgDumpKey = Config.Bind("9-诊断", "DumpKey", new KeyboardShortcut(KeyCode.F7),
                "输出附近角色/Boss 的僵直参数（含特效内容）到日志。");
            CfgForceKey = Config.Bind("9-诊断", "ForceStaggerKey", new KeyboardShortcut(KeyCode.F8),
                "强制僵直最近的 Boss。");
            CfgForceMobKey = Config.Bind("9-诊断", "ForceStaggerMobKey", new KeyboardShortcut(KeyCode.F9),
                "强制僵直最近的非 Boss 敌人（对照用）。");

            // PatchAll applies every Harmony patch class in this assembly under the plugin GUID.
            new Harmony(PluginGuid).PatchAll(Assembly.GetExecutingAssembly());

            Log.LogInfo($"===== Parry Bosses v{PluginVersion} 已加载 =====");
            Log.LogInfo($"  BepInEx 根目录 : {Paths.BepInExRootPath}");
            Log.LogInfo($"  插件目录       : {Paths.PluginPath}");
            Log.LogInfo($"  配置目录       : {Paths.ConfigPath}");
            Log.LogInfo($"  BepInEx 版本   : {typeof(BaseUnityPlugin).Assembly.GetName().Version}");
            Log.LogInfo($"  Harmony 版本   : {typeof(Harmony).Assembly.GetName().Version}");
            VerifyTargets();
            Log.LogInfo($"  生效配置: ForceStaggerWhenBlocked={CfgForceStaggerWhenBlocked.Value} " +
                        $"Fallback={CfgFallback.Value} StaggerSeconds={CfgStaggerSeconds.Value} | " +
                        $"暴击特效={CfgCritEffect.Value} 持续特效={CfgParticles.Value}/{CfgParticleInterval.Value}s " +
                        $"漂浮文字={CfgFloatingText.Value}(\"{CfgFloatingTextString.Value}\") 点光={CfgLight.Value} " +
                        $"材质闪烁={CfgMaterialFlash.Value}(强度{CfgFlashStrength.Value}) 时长测量={CfgMeasure.Value}");
            // Only a warning; a non-Always fallback is still honoured.
            if (CfgFallback.Value != StaggerFallbackMode.Always)
            {
                Log.LogWarning($"注意：StaggerFallback={CfgFallback.Value}。实测 Boss 动画器没有 tag=stagger 的状态，" +
                               "只有 Always（或 Auto 的自愈）才会真正产生僵直。可在 " + Paths.ConfigPath + " 里改成 Always。");
            }
        }

        /// <summary>
        /// Resolves each patch target by declaring type, name and exact parameter types, and logs
        /// OK or a marker for each; a missing method is reported but does not stop loading.
        /// Type.EmptyTypes joins to an empty string, so those lines read as "Awake()".
        /// </summary>
        private static void VerifyTargets()
        {
            foreach (var t in new[]
                     {
                         (typeof(Character), "Awake", Type.EmptyTypes),
                         (typeof(Humanoid), "Awake", Type.EmptyTypes),
                         (typeof(Character), "Stagger", new[] { typeof(Vector3) }),
                         (typeof(Character), "IsStaggering", Type.EmptyTypes),
                         (typeof(ZSyncAnimation), "RPC_SetTrigger", new[] { typeof(long), typeof(string) })
                     })
            {
                var m = AccessTools.Method(t.Item1, t.Item2, t.Item3);
                Log.LogInfo($"  目标 {t.Item1.Name}.{t.Item2}({string.Join<Type>(",", t.Item3)}): {(m != null ? "OK" : "★未找到★")}");
            }
        }

        /// <summary>
        /// Runs once per frame. The prune timer is reset to zero rather than reduced by 5, so at 60
        /// fps pruning happens about every 301 frames and any overshoot is dropped. IsDown is true
        /// only on the frame a shortcut is pressed, so each hotkey fires once per press.
        /// </summary>
        private void Update()
        {
            _pruneTimer += Time.deltaTime;
            if (_pruneTimer > 5f)
            {
                _pruneTimer = 0f;
                BossRegistry.Prune();
            }
            RunProbes();
            RunVisuals();
            StaggerMeter.Update();

            if (CfgDumpKey.Value.IsDown()) DumpNearby();
            if (CfgForceKey.Value.IsDown()) ForceStagger(true);
            if (CfgForceMobKey.Value.IsDown()) ForceStagger(false);
        }

        // ---------------------------------------------------------------- 核心
        internal static void StartStagger(Character c, string reason)
        {
            // Starts or restarts a timed stagger; calling it again during a stagger sets the end
            // to now plus the full duration rather than adding time.
            if (c == null) return;
            // Get is used without a null check, so it must return a state; Probe runs before
            // HasStaggerTrigger is read in the log line below.
            BossState state = BossRegistry.Get(c);
            state.Probe(c);

            float dur = CfgStaggerSeconds.Value;
            // Example: at Time.time 100 with the default 2 s, StaggeredUntil becomes 102.
            state.StaggeredUntil = Time.time + dur;

            Log.LogInfo($"{c.m_name} 进入僵直 {dur:0.0}s（来源={reason}，Fallback={CfgFallback.Value}，" +
                        $"动画有 stagger 触发器={state.HasStaggerTrigger}）");

            // 暴击特效
            if (CfgCritEffect.Value) PlayEffect(c, c.m_critHitEffects, "暴击");

            // 登记视觉状态（持续特效 + 点光）
            var vis = Visuals.Find(v => v.Character == c);
            // An existing entry is reused so a repeated stagger never duplicates visuals; only its
            // next particle time is reset.
            if (vis == null)
            {
                vis = new StaggerVisual { Character = c };
                Visuals.Add(vis);
            }
            // The crit effect has already played, so the first repeating hit effect waits one full
            // interval.
            vis.NextEffectAt = Time.time + CfgParticleInterval.Value;

            // Called after the entry is registered so EnsureLight attaches the light to that same
            // entry.
            if (CfgLight.Value) EnsureLight(c);
            if (CfgMaterialFlash.Value) MaterialFlashHelper.Begin(c, vis);
            // An empty text setting disables the floating text even when the toggle is on.
            if (CfgFloatingText.Value && !string.IsNullOrEmpty(CfgFloatingTextString.Value))
                ShowFloatingText(c, CfgFloatingTextString.Value);

            if (CfgHudOnStagger.Value)
                Hud($"{c.m_name} 进入僵直 {dur:0.0}s — 此时受 2 倍伤害", MessageHud.MessageType.TopLeft);

            // Both probes are dropped inside ScheduleProbe unless DiagnoseStagger is on.
            ScheduleProbe(c, 0.15f, "+0.15s");
            ScheduleProbe(c, 0.6f, "+0.60s");
        }

        /// <summary>
        /// Iterates backwards so RemoveAt never skips an element. Peek is used so an entry never
        /// creates registry state, and a missing state counts as finished.
        /// </summary>
        private static void RunVisuals()
        {
            if (Visuals.Count == 0) return;
            float now = Time.time;
            for (int i = Visuals.Count - 1; i >= 0; i--)
            {
                var v = Visuals[i];
                Character c = v.Character;
                // Unity's overloaded == makes a destroyed character compare equal to null, which
                // ends its visual here.
                BossState st = c == null ? null : BossRegistry.Peek(c);
                bool still = c != null && st != null && st.TimerActive;

                if (still)
                {
                    // The pulse value runs from 0 to 1 with a period of 2π/14, about 0.45 s; at
                    // Time.time 0 it is 0.5.
                    if (CfgMaterialFlash.Value) MaterialFlashHelper.Tick(v, 0.5f + 0.5f * Mathf.Sin(Time.time * 14f));
                    if (CfgParticles.Value && now >= v.NextEffectAt)
                    {
                        v.NextEffectAt = now + CfgParticleInterval.Value;
                        PlayEffect(c, c.m_hitEffects, "受击");
                    }
                }
                else
                {
                    // Teardown removes the light, ends the flash and then drops the entry, so
                    // nothing keeps referring to the character.
                    DestroyLight(v);
                    MaterialFlashHelper.End(v);
                    Visuals.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Does nothing when the character's entry already owns a light. When no entry exists, it
        /// creates one, so the light is still cleaned up by RunVisuals.
        /// </summary>
        private static void EnsureLight(Character c)
        {
            var v = Visuals.Find(x => x.Character == c);
            if (v != null && v.LightGo != null) return;
            try
            {
                var go = new GameObject("ParryBosses_StaggerLight");
                // worldPositionStays false keeps the new object's local transform as set below
                // rather than preserving a world pose.
                go.transform.SetParent(c.transform, false);
                go.transform.localPosition = c.GetCenterPoint() - c.transform.position;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.72f, 0.25f);
                light.range = CfgLightRange.Value;
                light.intensity = 2.5f;
                if (v == null)
                {
                    v = new StaggerVisual { Character = c };
                    Visuals.Add(v);
                }
                // Set only after the light exists; on an exception LightGo stays null and the next
                // call tries again.
                v.LightGo = go;
            }
            catch (Exception e)
            {
                // A failure only logs; the stagger itself proceeds.
                Log.LogWarning("创建僵直点光失败: " + e.Message);
            }
        }

        private static void DestroyLight(StaggerVisual v)
        {
            if (v == null || v.LightGo == null) return;
            // Unity's Destroy is deferred to the end of the frame. The field is cleared
            // regardless, so a later EnsureLight builds a new light.
            try { UnityEngine.Object.Destroy(v.LightGo); } catch { }
            v.LightGo = null;
        }

        /// <summary>
        /// Spawns the list's effects at the character's centre point, parented to its transform.
        /// Failures are logged at debug level only, so a bad effect list never interrupts a
        /// stagger.
        /// </summary>
        private static void PlayEffect(Character c, EffectList list, string what)
        {
            if (c == null || list == null) return;
            try
            {
                list.Create(c.GetCenterPoint(), Quaternion.identity, c.transform, 1f, -1, c.GetZDOID());
            }
            catch (Exception e)
            {
                Log.LogDebug($"播放{what}特效失败: " + e.Message);
            }
        }

        private static void ShowFloatingText(Character c, string text)
        {
            try
            {
                DamageText dt = DamageText.instance;
                // Uses the game's floating damage text in its Bonus style above the character; it
                // silently does nothing when no DamageText instance exists.
                if (dt != null) dt.ShowText(DamageText.TextType.Bonus, c.GetTopPoint(), text, false);
            }
            catch (Exception e)
            {
                Log.LogDebug("漂浮文字失败: " + e.Message);
            }
        }

        internal static void ScheduleProbe(Character c, float delay, string label)
        {
            // The label is free text, but "AUTO-CHECK" is reserved: RunProbes would treat a
            // diagnostic probe with that label as a fallback check.
            if (!CfgDiagnose.Value || c == null) return;
            Probes.Add(new StaggerProbe { Character = c, At = Time.time + delay, Label = label });
        }

        /// <summary>
        /// Not gated by DiagnoseStagger, because this check can start a stagger. The 0.12 s default
        /// matches the Auto mode described in the settings.
        /// </summary>
        internal static void ScheduleFallbackCheck(Character c, float delay = 0.12f)
        {
            Probes.Add(new StaggerProbe { Character = c, At = Time.time + delay, Label = "AUTO-CHECK" });
        }

        /// <summary>
        /// Entries whose character is gone are dropped even before they are due. A due entry is
        /// removed before it is handled, and anything StartStagger appends lands above the current
        /// index, so the downward loop leaves it for a later frame.
        /// </summary>
        private static void RunProbes()
        {
            if (Probes.Count == 0) return;
            float now = Time.time;
            for (int i = Probes.Count - 1; i >= 0; i--)
            {
                StaggerProbe p = Probes[i];
                if (p.Character == null) { Probes.RemoveAt(i); continue; }
                if (now < p.At) continue;
                Probes.RemoveAt(i);
                if (p.Label == "AUTO-CHECK")
                {
                    // Only an animator that never reached a stagger-tagged state triggers the
                    // timer stagger, which in turn schedules its own diagnostic probes.
                    if (!RawAnimatorStaggering(p.Character))
                    {
                        Log.LogInfo($"{p.Character.m_name}：Auto 模式自愈 —— 原版动画未进入 stagger 状态，改用计时器");
                        StartStagger(p.Character, "Auto自愈");
                    }
                    else
                    {
                        Log.LogInfo($"{p.Character.m_name}：原版动画已进入 stagger 状态，无需计时器");
                    }
                }
                else
                {
                    LogStaggerState(p.Character, p.Label);
                }
            }
        }

        /// <summary>
        /// Compares the tag hash of layer 0's current and next (transition target) states with the
        /// hash of "stagger", so a transition already heading into stagger counts. No animator, or
        /// any exception, yields false.
        /// </summary>
        internal static bool RawAnimatorStaggering(Character c)
        {
            int hash = ZSyncAnimation.GetHash("stagger");
            try
            {
                Animator anim = GetAnimator(c);
                if (anim == null) return false;
                return anim.GetCurrentAnimatorStateInfo(0).tagHash == hash ||
                       anim.GetNextAnimatorStateInfo(0).tagHash == hash;
            }
            catch
            {
                return false;
            }
        }

        internal static void LogStaggerState(Character c, string label)
        {
            // Peek avoids creating state for a character that never staggered; without state, the
            // timer column logs false.
            BossState st = BossRegistry.Peek(c);
            if (st != null) st.Probe(c);
            int want = ZSyncAnimation.GetHash("stagger");
            // The hashes stay 0 when no animator is found, so they then read as not stagger.
            int cur = 0, nxt = 0;
            string err = null;
            try
            {
                Animator anim = GetAnimator(c);
                if (anim != null)
                {
                    cur = anim.GetCurrentAnimatorStateInfo(0).tagHash;
                    nxt = anim.GetNextAnimatorStateInfo(0).tagHash;
                }
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            Log.LogInfo($"[僵直验证 {label}] {c.m_name} | IsStaggering(经补丁)={c.IsStaggering()} | " +
                        $"计时器生效={st != null && st.TimerActive} | " +
                        $"动画标签 current={cur}(=stagger?{cur == want}) next={nxt}(=stagger?{nxt == want})" +
                        (err != null ? " | 读动画异常:" + err : ""));
        }

        // ---------------------------------------------------------------- 诊断
        internal static void Hud(string msg, MessageHud.MessageType type = MessageHud.MessageType.Center)
        {
            // Logs before showing the message, so it appears in the log even when the HUD is
            // missing or throws.
            Log.LogInfo("[屏幕提示] " + msg);
            try
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(type, msg, 0, null, false, true);
            }
            catch (Exception e)
            {
                Log.LogWarning("屏幕提示失败: " + e.Message);
            }
        }

        private static void DumpNearby()
        {
            // Every boss is counted and logged regardless of distance, and other characters only
            // within 40 m of the local player. The local player is at distance 0, so it is logged
            // as nearby. Example: 3 bosses and 5 nearby characters give n=8 and bosses=3. With no
            // local player, only bosses are logged.
            var all = new List<Character>(Character.GetAllCharacters());
            Player lp = Player.m_localPlayer;
            int bosses = 0, n = 0;
            Log.LogInfo($"===== ParryBosses 诊断：共 {all.Count} 个 Character =====");
            foreach (Character c in all)
            {
                if (c == null) continue;
                bool isb = c.IsBoss();
                if (isb) bosses++;
                bool near = lp != null && Vector3.Distance(c.transform.position, lp.transform.position) < 40f;
                if (!isb && !near) continue;
                LogCharacter(c, isb ? "boss" : "nearby");
                n++;
            }
            Log.LogInfo($"===== 诊断结束（输出 {n} 个，其中 Boss {bosses} 个）=====");
            StaggerMeter.DumpStats();
            Hud($"ParryBosses 诊断已写入日志：Boss {bosses} 个 / 附近角色 {n} 个", MessageHud.MessageType.Center);
        }

        private static void ForceStagger(bool onlyBoss)
        {
            var all = new List<Character>(Character.GetAllCharacters());
            Player lp = Player.m_localPlayer;
            Character best = null;
            // Starting at 60 sets the search radius; only a character strictly closer than 60 m is
            // chosen.
            float bestDist = 60f;
            foreach (Character c in all)
            {
                // Players and dead characters are never chosen; onlyBoss picks bosses only, and
                // otherwise bosses are excluded.
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (onlyBoss && !c.IsBoss()) continue;
                if (!onlyBoss && c.IsBoss()) continue;
                // Without a local player every distance is 0, so the first matching character in
                // the list wins.
                float d = lp == null ? 0f : Vector3.Distance(c.transform.position, lp.transform.position);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            if (best == null)
            {
                Hud(onlyBoss ? "ParryBosses：60 米内没找到 Boss（先 spawn 一只，比如 spawn gd_king）"
                             : "ParryBosses：60 米内没找到非 Boss 敌人", MessageHud.MessageType.Center);
                return;
            }
            LogCharacter(best, onlyBoss ? "force-stagger-boss" : "force-stagger-mob");
            // Goes through the game's own Stagger, so this exercises the same path that a real
            // parry takes.
            best.Stagger(Vector3.zero);
            Hud($"ParryBosses：已对 {best.m_name} 施加僵直（{CfgStaggerSeconds.Value}s）", MessageHud.MessageType.Center);
        }

        /// <summary>
        /// Same fields as LogCharacter but without the animator queries.
        /// </summary>
        internal static void LogBasic(Character c, string tag)
        {
            if (c == null) return;
            Log.LogInfo($"[{tag}] {c.m_name} | boss={c.IsBoss()} hp={c.GetHealth():0.#}/{c.GetMaxHealth():0.#} | " +
                        $"m_staggerWhenBlocked={c.m_staggerWhenBlocked} m_staggerDamageFactor={c.m_staggerDamageFactor} | " +
                        $"faction={c.m_faction}");
        }

        internal static void LogCharacter(Character c, string tag)
        {
            if (c == null) return;
            Log.LogInfo($"[{tag}] {c.m_name} | boss={c.IsBoss()} hp={c.GetHealth():0.#}/{c.GetMaxHealth():0.#} | " +
                        $"m_staggerWhenBlocked={c.m_staggerWhenBlocked} m_staggerDamageFactor={c.m_staggerDamageFactor} | " +
                        $"IsStaggering={c.IsStaggering()} | 原版动画僵直={RawAnimatorStaggering(c)} | " +
                        $"animator(stagger触发器={HasAnimatorTrigger(c, "stagger")}) | faction={c.m_faction}");
            // Only bosses get their effect lists dumped, to keep the output for ordinary
            // characters short.
            if (c.IsBoss()) DumpEffectLists(c);
        }

        private static void DumpEffectLists(Character c)
        {
            Log.LogInfo("  特效内容 hit=[" + Names(c.m_hitEffects) + "] crit=[" + Names(c.m_critHitEffects) + "]");
        }

        private static string Names(EffectList list)
        {
            // A null list or null prefab array gives an empty string, and null entries are
            // skipped.
            if (list == null || list.m_effectPrefabs == null) return "";
            var l = new List<string>();
            foreach (EffectList.EffectData ed in list.m_effectPrefabs)
            {
                if (ed != null && ed.m_prefab != null) l.Add(ed.m_prefab.name);
            }
            return string.Join(", ", l);
        }

        // ---------------------------------------------------------------- 动画器工具
        internal static ZSyncAnimation GetZanim(Character c)
        {
            if (c == null) return null;
            try
            {
                // Reads the private m_zanim field by reflection. On failure or null, it falls back
                // to a ZSyncAnimation on the character's own object, which may also be null.
                ZSyncAnimation z = Traverse.Create(c).Field<ZSyncAnimation>("m_zanim").Value;
                if (z != null) return z;
            }
            catch { }
            return c.GetComponent<ZSyncAnimation>();
        }

        internal static Animator GetAnimator(Character c)
        {
            ZSyncAnimation z = GetZanim(c);
            if (z == null) return null;
            try
            {
                // Same pattern: the private m_animator field first, then an Animator on the
                // ZSyncAnimation's object.
                Animator a = Traverse.Create(z).Field<Animator>("m_animator").Value;
                if (a != null) return a;
            }
            catch { }
            return z.GetComponent<Animator>();
        }

        internal static bool HasAnimatorTrigger(Character c, string trigger)
        {
            try
            {
                Animator anim = GetAnimator(c);
                if (anim == null) return false;
                // Matches only Trigger parameters by exact, case-sensitive name; any failure is
                // logged at debug level and returns false.
                foreach (AnimatorControllerParameter p in anim.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Trigger && p.name == trigger) return true;
                }
            }
            catch (Exception e)
            {
                Log.LogDebug("HasAnimatorTrigger(" + trigger + ") 失败: " + e.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Per-character flash data with no behaviour of its own. The readonly lists and the block are
    /// created once per instance, and only their contents change.
    /// </summary>
    internal class MaterialFlash
    {
        public Character Character;
        public readonly List<Renderer> Renderers = new List<Renderer>();
        /// <summary>
        /// A single property block per character, reused across ticks instead of allocating one
        /// each frame.
        /// </summary>
        public readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        // Material 模式：原始共享材质与从中创建的实例，用于结束时还原。
        public readonly List<Material[]> OrigShared = new List<Material[]>();
        public readonly List<Material[]> Instances = new List<Material[]>();
        public int TintableCount;
        public int EmissiveCount;
        public bool UseMaterialMode;
    }
}
