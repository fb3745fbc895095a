using UnityEngine;

namespace ParryBosses
{
    /// <summary>
    /// Flashes a staggered character's materials (StaggerMaterialFlash): Begin gathers the renderers
    /// once per visual, Tick pulses them each frame, End restores them.
    /// </summary>
    internal static class MaterialFlashHelper
    {
        /// <summary>
        /// The warm colour the tint pulses toward, close to the stagger light's.
        /// </summary>
        private static readonly Color FlashColor = new Color(1f, 0.55f, 0.15f);

        public static void Begin(Character c, StaggerVisual vis)
        {
            // A repeated stagger keeps the flash that is already running.
            if (c == null || vis == null || vis.Flash != null) return;
            var f = new MaterialFlash { Character = c, UseMaterialMode = ParryBossesPlugin.CfgFlashMode.Value == FlashMode.Material };
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
            {
                Material[] shared = r.sharedMaterials;
                foreach (Material m in shared)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) f.TintableCount++;
                    if (m.HasProperty("_EmissionColor")) f.EmissiveCount++;
                }
                f.Renderers.Add(r);
                if (!f.UseMaterialMode) continue;
                var instances = new Material[shared.Length];
                for (int i = 0; i < shared.Length; i++)
                    if (shared[i] != null) instances[i] = new Material(shared[i]);
                f.OrigShared.Add(shared);
                f.Instances.Add(instances);
                r.sharedMaterials = instances;
            }
            vis.Flash = f;
            ParryBossesPlugin.Log.LogInfo($"{c.m_name} 材质闪烁（{(f.UseMaterialMode ? "Material" : "PropertyBlock")}）：" +
                                          $"渲染器 {f.Renderers.Count} 个，可染色材质 {f.TintableCount}，可发光材质 {f.EmissiveCount}");
        }

        public static void Tick(StaggerVisual vis, float pulse)
        {
            MaterialFlash f = vis == null ? null : vis.Flash;
            if (f == null) return;
            Color glow = FlashColor * (ParryBossesPlugin.CfgFlashStrength.Value * pulse);
            for (int i = 0; i < f.Renderers.Count; i++)
            {
                Renderer r = f.Renderers[i];
                if (r == null) continue;
                if (f.UseMaterialMode)
                {
                    Material[] orig = f.OrigShared[i];
                    for (int j = 0; j < orig.Length; j++)
                    {
                        Material m = f.Instances[i][j];
                        if (m == null) continue;
                        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(orig[j].GetColor("_Color"), FlashColor, pulse));
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", glow);
                    }
                    continue;
                }
                // The block covers all of the renderer's materials; its tint starts from the first one's colour.
                Material[] shared = r.sharedMaterials;
                Material first = shared.Length > 0 ? shared[0] : null;
                Color from = first != null && first.HasProperty("_Color") ? first.GetColor("_Color") : Color.white;
                f.Block.SetColor("_Color", Color.Lerp(from, FlashColor, pulse));
                if (f.EmissiveCount > 0) f.Block.SetColor("_EmissionColor", glow);
                r.SetPropertyBlock(f.Block);
            }
        }

        public static void End(StaggerVisual vis)
        {
            MaterialFlash f = vis == null ? null : vis.Flash;
            if (f == null) return;
            vis.Flash = null;
            for (int i = 0; i < f.Renderers.Count; i++)
            {
                Renderer r = f.Renderers[i];
                if (!f.UseMaterialMode)
                {
                    if (r != null) r.SetPropertyBlock(null);
                    continue;
                }
                // The originals go back on before the instances are destroyed, so the renderer
                // never holds a destroyed material.
                if (r != null) r.sharedMaterials = f.OrigShared[i];
                foreach (Material m in f.Instances[i])
                    if (m != null) Object.Destroy(m);
            }
        }
    }
}
