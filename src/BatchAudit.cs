using System.Text;

namespace UltraPerformance;

// Measures how much draw-call reduction the methods available to a mod could actually deliver, before
// building any of them.
//
// What each number means:
//   renderers              - enabled Renderer count. Each contributes at least one SetPass/draw.
//   distinct materials     - unique Material instances across all renderers. Tells you whether a material
//                            atlas would help at all (if all renderers already share one material, it won't).
//   hwInstancingCapable    - materials whose shader has instancing support (enableInstancing). If a shader
//                            lacks it, flipping the material flag is a no-op and the method fails.
//   uniquePairs            - distinct (mesh, material) combinations. A renderer can only ever merge with
//                            another whose mesh AND material both match, so this is the hard floor on how
//                            few batches hardware instancing could produce if every compatible pair merged
//                            perfectly.
//   redundant submissions  - renderers beyond the first for each (mesh, material) key. This is the upper
//                            bound on what hardware instancing could remove; real savings are lower because
//                            instancing only forms where renderers are adjacent / view a compatible queue.
//   top groups             - worst duplicated (mesh, material) pairs, i.e. repeated props.
public static class BatchAudit
{
    private struct Key : System.IEquatable<Key>
    {
        public int mesh;
        public int mat;
        public bool Equals(Key o) => mesh == o.mesh && mat == o.mat;
        /// <summary>
        /// Order-sensitive hash, so (a, b) and (b, a) land in different buckets. The arithmetic is
        /// unchecked by default, so an overflow wraps instead of throwing.
        /// </summary>
        public override int GetHashCode() => mesh * 397 ^ mat;
    }

    public static string Run()
    {
        var sb = new StringBuilder(8 * 1024);
        var renderers = UnityEngine.Object.FindObjectsOfType<UnityEngine.Renderer>();

        int total = 0, visible = 0, staticBatched = 0, instancingSlots = 0, shadowCasters = 0;
        var groups = new System.Collections.Generic.Dictionary<Key, int>(1024);
        var matIds = new System.Collections.Generic.HashSet<int>();
        var shaderInstancingOn = new System.Collections.Generic.HashSet<int>();
        var shaderInstancingOff = new System.Collections.Generic.HashSet<int>();
        var matInstancingOn = new System.Collections.Generic.HashSet<int>();
        var matInstancingOff = new System.Collections.Generic.HashSet<int>();

        for (int r = 0; r < renderers.Length; r++)
        {
            var ren = renderers[r];
            if (ren == null || !ren.enabled) continue;
            total++;
            if (ren.isVisible) visible++;
            if (ren.isPartOfStaticBatch) staticBatched++;
            if (ren.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) shadowCasters++;

            // A renderer with no MeshFilter mesh and no skinned mesh keeps id 0. All such
            // renderers share one mesh key, so they group only by material.
            int meshId = 0;
            var mf = ren.GetComponent<UnityEngine.MeshFilter>();
            if (mf != null && mf.sharedMesh != null) meshId = mf.sharedMesh.GetInstanceID();
            else if (ren is UnityEngine.SkinnedMeshRenderer smr && smr.sharedMesh != null)
                meshId = smr.sharedMesh.GetInstanceID();

            var mats = ren.sharedMaterials;
            // A renderer with no material array is still counted in the totals above, but adds no
            // pair, so totals and pair counts can differ.
            if (mats == null) continue;
            for (int m = 0; m < mats.Length; m++)
            {
                var mat = mats[m];
                // A null slot is skipped. The renderer's other slots still form pairs, so one
                // renderer can add several keys.
                if (mat == null) continue;
                int matId = mat.GetInstanceID();
                matIds.Add(matId);

                // This counts slots, not materials. A material shared by five renderers adds 5
                // here but only 1 to matInstancingOn.
                if (mat.enableInstancing) { instancingSlots++; matInstancingOn.Add(matId); }
                else matInstancingOff.Add(matId);

                var sh = mat.shader;
                if (sh != null)
                {
                    int shId = sh.GetInstanceID();
                    // Each shader is probed once per run. Its result is cached in one of the two
                    // sets, so later materials using it skip the keyword scan.
                    if (!shaderInstancingOn.Contains(shId) && !shaderInstancingOff.Contains(shId))
                    {
                        bool capable = false;
                        try
                        {
                            // INSTANCING_ON is the keyword SRP dispatchers key off when the shader supports
                            // the code path. Its absence is what makes enableInstancing a no-op.
                            var ks = sh.keywordSpace;
                            foreach (var kw in ks.keywordNames)
                                if (kw == "INSTANCING_ON") { capable = true; break; }
                        }
                        catch { }
                        if (capable) shaderInstancingOn.Add(shId);
                        else shaderInstancingOff.Add(shId);
                    }
                }

                var key = new Key { mesh = meshId, mat = matId };
                // A missing key yields c = 0, so the first sighting stores 1.
                groups.TryGetValue(key, out int c);
                groups[key] = c + 1;
            }
        }

        // Every key seen is counted, including pairs that appear only once.
        int uniquePairs = groups.Count;

        sb.Append("BATCHING AUDIT\n");
        sb.AppendFormat("  renderers enabled            {0}\n", total);
        sb.AppendFormat("  currently visible            {0}\n", visible);
        sb.AppendFormat("  part of a static batch       {0}  ({1:F0}%)\n", staticBatched,
            total > 0 ? 100.0 * staticBatched / total : 0);
        sb.AppendFormat("  casting shadows              {0}  (each doubles submission)\n", shadowCasters);
        sb.AppendFormat("  distinct materials           {0}\n", matIds.Count);
        sb.AppendFormat("  material slots w/ instancing {0}\n", instancingSlots);
        sb.AppendFormat("  materials WITH instancing    {0}\n", matInstancingOn.Count);
        sb.AppendFormat("  materials WITHOUT instancing {0}\n", matInstancingOff.Count);
        sb.AppendFormat("  shaders WITH INSTANCING_ON   {0}   <-- instancing is only possible on these\n",
            shaderInstancingOn.Count);
        sb.AppendFormat("  shaders WITHOUT it           {0}   <-- enableInstancing does nothing here\n",
            shaderInstancingOff.Count);
        sb.AppendFormat("  unique mesh+material pairs   {0}   <-- floor if instancing were perfect\n", uniquePairs);

        // repeat analysis
        var entries = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Key, int>>(groups);
        // Sorted by count, descending. The top-groups loop depends on this order to stop at the
        // first single.
        entries.Sort((a, b) => b.Value.CompareTo(a.Value));

        int repeatedPairs = 0, redundant = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            // A group of n renderers adds n - 1. Example: groups of 4, 2 and 1 give 2 repeated
            // pairs and 4 redundant.
            if (entries[i].Value > 1) { repeatedPairs++; redundant += entries[i].Value - 1; }
        }
        sb.AppendFormat("  pairs appearing >1x          {0}\n", repeatedPairs);
        sb.AppendFormat("  redundant submissions        {0}   <-- theoretical instancing saving\n", redundant);

        sb.Append("  biggest repeat groups (count x mesh/material pair):\n");
        int show = System.Math.Min(10, entries.Count);
        for (int i = 0; i < show; i++)
        {
            // The list is sorted descending, so once a count drops below 2 every later entry is a
            // single as well.
            if (entries[i].Value < 2) break;
            // The id may no longer resolve if the object was destroyed since the scan. The null
            // checks below print placeholders for that case.
            var mat = UnityEngine.Resources.InstanceIDToObject(entries[i].Key.mat) as UnityEngine.Material;
            var mesh = UnityEngine.Resources.InstanceIDToObject(entries[i].Key.mesh) as UnityEngine.Mesh;
            sb.AppendFormat("    {0,5} x  {1} / {2}{3}\n",
                entries[i].Value,
                mesh != null ? mesh.name : "(no mesh)",
                mat != null ? mat.name : "(null mat)",
                mat != null && !mat.enableInstancing ? "   [instancing OFF]" : "");
        }

        return sb.ToString();
    }
}
