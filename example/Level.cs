/*
 * Builds a small test level and then, from FixedUpdate and Update, calls into the level's systems
 * in a fixed order every frame. Build creates the player, four ranked enemies, one vision with
 * eight sorted candidates shared by the target tracker and an idol, three portals in two
 * sequences, a mannequin beside a wall, a blocker registered in FraudTweaks's static lists, and
 * six props. The frame methods use the references that Build stores in the public fields.
 */
using System.Collections.Generic;
using ULTRAKILL.Enemy;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Geometry;
using Unity.Collections;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's part: a small level, and each frame the calls that the game's own scripts make
    /// into the methods the plug-in patches.
    /// </summary>
    public class Level : MonoBehaviour
    {
        /// <summary>
        /// Layer of the wall; Update turns it into the mask 1 &lt;&lt; 8 = 256 for the obstruction
        /// ray.
        /// </summary>
        public const int Environment = 8;

        public EnemyTracker Enemies;
        public TargetTracker Targets;
        public Vision Vision;
        public Idol Idol;
        public EnemyScanner Scanner = new EnemyScanner();
        public PortalScene Scene;
        public List<Portal> Portals = new List<Portal>();
        public PortalRenderV2 PortalRender;
        public PortalManagerV2 PortalManager;
        public Mannequin Mannequin;
        public NewMovement Player;

        /// <summary>
        /// Every object here is made this way: a named GameObject on the given layer (0 unless
        /// stated), at the position, carrying a new T.
        /// </summary>
        public static T Spawn<T>(string name, Vector3 position, int layer = 0) where T : Component, new()
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        public static Level Build()
        {
            var level = Spawn<Level>("Level", Vector3.zero);
            level.Player = Spawn<NewMovement>("Player", new Vector3(0f, 0f, -5f));
            level.Player.playerCollider = level.Player.gameObject.AddComponent<BoxCollider>();
            level.Player.gameObject.AddComponent<PlayerTracker>();
            level.Enemies = level.gameObject.AddComponent<EnemyTracker>();
            level.gameObject.AddComponent<StatsManager>();

            // Enemies of several ranks, and an idol that blesses one of them.
            foreach (var (type, x) in new[] { (EnemyType.Filth, 4f), (EnemyType.Stray, 8f), (EnemyType.Drone, 12f), (EnemyType.Cerberus, 30f) })
            {
                // Enemies stand on z = 10 at x = 4, 8, 12 and 30; each gets an Enemy component
                // pointing back at its identifier, which FixedUpdate relies on.
                var eid = Spawn<EnemyIdentifier>(type.ToString(), new Vector3(x, 0f, 10f));
                eid.enemyType = type;
                eid.gameObject.AddComponent<Enemy>().eid = eid;
                level.Enemies.enemies.Add(eid);
            }

            // One vision, four targets seen directly (sequence 0) and through a portal (sequence 1).
            level.Scene = new PortalScene();
            level.Targets = level.gameObject.AddComponent<TargetTracker>();
            level.Targets.scene = level.Scene;
            float[] distances = { 10f, 60f, 130f, 200f };
            var candidates = new List<TargetIndexAndDistance>();
            for (int s = 0; s < 2; s++)
                for (int t = 0; t < distances.Length; t++)
                    candidates.Add(new TargetIndexAndDistance { index = s * distances.Length + t, distance = (distances[t] + 25f * s) * (distances[t] + 25f * s) });
            // Nearest first: 100 (index 0), 1225 (4), 3600 (1), 7225 (5), 16900 (2), 24025 (6),
            // 40000 (3), 50625 (7); the array is filled after this, so it keeps the order.
            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            // Only four targets are added, one per distance on the z axis, while candidate indices
            // run up to 7.
            foreach (float d in distances) level.Targets.targets.Add(new TargetDataRef { position = new Vector3(0f, 0f, d) });
            // One vision whose single slice starts at 0 and counts all eight candidates.
            level.Vision = new Vision
            {
                startIndices = new NativeArray<int>(new[] { 0 }, Allocator.Persistent),
                counts = new NativeArray<int>(new[] { candidates.Count }, Allocator.Persistent),
                targetsArray = new NativeList<TargetIndexAndDistance>(Allocator.Persistent),
            };
            foreach (var c in candidates) level.Vision.targetsArray.Add(c);
            level.Targets.visions.Add(level.Vision);

            level.Idol = Spawn<Idol>("Idol", new Vector3(2f, 0f, 10f));
            level.Idol.vision = level.Vision;

            // Portals near, middle and far from the main camera, two sequences through them.
            var camera = Spawn<Camera>("Main Camera", Vector3.zero);
            level.PortalManager = camera.gameObject.AddComponent<PortalManagerV2>();
            level.PortalManager.mainCamera = camera;
            foreach (var (z, width) in new[] { (6f, 4f), (30f, 4f), (120f, 2f) })
            {
                var portal = Spawn<Portal>("Portal", new Vector3(0f, 0f, z));
                portal.shape = new PlaneShape { width = width, height = 2f };
                portal.entry = portal.transform;
                level.Portals.Add(portal);
            }
            // Sequence 0 passes portal 0, and sequence 1 passes portals 0 then 1; culledSequences
            // matches them by position. The third portal is in no sequence but is still in
            // Portals, which Update hands to Scene.Sync.
            level.Scene.portalSequences.Add(new[] { level.Portals[0] });
            level.Scene.portalSequences.Add(new[] { level.Portals[0], level.Portals[1] });
            level.Scene.culledSequences.AddRange(new[] { false, true });
            level.PortalRender = camera.gameObject.AddComponent<PortalRenderV2>();
            level.PortalRender.scene = level.Scene;

            // A mannequin by a wall that runs along its left side.
            Spawn<BoxCollider>("Wall", new Vector3(-1.5f, 0f, 20f), Environment).size = new Vector3(1f, 10f, 20f);
            level.Mannequin = Spawn<Mannequin>("Mannequin", new Vector3(0f, 0f, 12f));
            level.Mannequin.rb = level.Mannequin.gameObject.AddComponent<Rigidbody>();
            level.Mannequin.col = level.Mannequin.gameObject.AddComponent<BoxCollider>();

            // An out-of-bounds blocker around the player with a safe-zone box beside them, listed
            // as FraudTweaks lists a level's blockers when it loads.
            var blocker = new GameObject("OopsBlocker");
            // The child box (Unity's default 1 × 1 × 1) sits 3 units right of the player, so it
            // does not cover the player's own unit box, while the 10-unit bounds centred on the
            // player contain it.
            Spawn<BoxCollider>("Safe zone", new Vector3(3f, 0f, -5f)).transform.parent = blocker.transform;
            // These collections are static and are matched by index, so they are emptied first;
            // otherwise a second Build would leave older entries ahead of this one.
            FraudTweaks.FraudTweaks.OutofboundsList.Clear();
            FraudTweaks.FraudTweaks.OutofboundsParents.Clear();
            FraudTweaks.FraudTweaks.OutofboundsActive.Clear();
            FraudTweaks.FraudTweaks.OutofboundsList.Add(new Bounds(level.Player.transform.position, new Vector3(10f, 10f, 10f)));
            FraudTweaks.FraudTweaks.OutofboundsParents.Add(blocker.transform);
            FraudTweaks.FraudTweaks.OutofboundsActive[blocker] = true;

            // A fade without its sources and an explosion without its collider.
            Spawn<FadeOut>("Music fade", Vector3.zero);
            Spawn<Explosion>("Explosion", new Vector3(5f, 0f, 5f));

            // Props that share meshes and materials.
            var shader = new Shader { name = "Standard", keywordSpace = new UnityEngine.Rendering.LocalKeywordSpace { keywordNames = new[] { "INSTANCING_ON" } } };
            var crate = new Mesh { name = "crate" };
            var wood = new Material(shader) { name = "wood" };
            var lamp = new Mesh { name = "lamp" };
            var glass = new Material(shader) { name = "glass", enableInstancing = true };
            // Props 0 to 3 share the crate mesh and wood, and props 4 and 5 share the lamp mesh
            // and glass, the only material with instancing on; all lie on z = 40 at x = i.
            for (int i = 0; i < 6; i++)
            {
                var prop = Spawn<MeshFilter>(i < 4 ? "crate" : "lamp", new Vector3(i, 0f, 40f));
                prop.sharedMesh = i < 4 ? crate : lamp;
                prop.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { i < 4 ? wood : glass };
            }
            return level;
        }

        private void FixedUpdate()
        {
            // Each enemy builds its vision filter every fixed step; the result is dropped.
            foreach (var eid in Enemies.enemies) eid.GetComponent<Enemy>()?.GetVisionFilter();
            Mannequin.CheckClings();
        }

        private void Update()
        {
            Targets.UpdateData();
            TargetDataRef seen = default;
            Vision.TrySee(default, ref seen);
            Idol.PickNewTarget(true);
            Scanner.Tick();
            Enemies.GetEnemiesOfType(EnemyType.Filth);
            // A ray from the origin to the first target at z = 10, against layer 8 only, ignoring
            // triggers; the wall lies off this line at x = -2 to -1.
            Targets.targets[0].IsObstructed(Vector3.zero, 1 << Environment, true, out _, out _);

            // Sync runs first, so the passes set up and drawn next see this frame's portals.
            Scene.Sync(Portals);
            PortalRender.Setup();
            PortalRender.DepthPrepass();
            PortalRender.Render();
            PortalRender.UpdatePortalLights();
            PortalManager.UpdatePortalAwareRenderers();

            Mannequin.RelocateWhileClinging(ClungMannequinMovementDirection.Right);
            // Walks in +z with the wall in -x, up to 20 units in 1.5-unit steps from the
            // mannequin; the returned distance is dropped.
            Mannequin.EvaluateMaxClingWalkDistance(Mannequin.transform.position, new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), 20f, 1.5f);
        }
    }
}
