// Stand-in for the game's level objects: the mannequin, fading sounds, explosions, the stats
// manager and the portals with their scene, renderer and manager.
using System.Collections.Generic;
using ULTRAKILL.Portal.Geometry;
using Unity.Collections;
using UnityEngine;

public enum ClungMannequinMovementDirection { Left, Right }

public class Mannequin : MonoBehaviour
{
    public bool firstClingCheck = true;
    public Rigidbody rb;
    public Collider col;
    public Vector3 clingNormal;
    public float clungMovementTolerance = 1f;

    public void ClingToSurface(RaycastHit hit) => clingNormal = hit.normal;

    /// <summary>Clings to a ceiling above, or when moving fast (or on the first check) to the wall nearby.</summary>
    public void CheckClings()
    {
        bool first = firstClingCheck;
        firstClingCheck = false;
        int ground = LayerMaskDefaults.Get(LMD.Environment);
        if (Physics.Raycast(transform.position, Vector3.up, out var hit, first ? 9.5f : 7f, ground, QueryTriggerInteraction.Ignore) && hit.normal.y <= 0f)
        {
            ClingToSurface(hit);
            return;
        }
        if (!first && new Vector3(rb.velocity.x, 0f, rb.velocity.z).magnitude <= 3f) return;
        var center = col.bounds.center;
        var near = Physics.OverlapSphere(center, 2f, ground);
        if (near.Length > 0 && Physics.Raycast(center, near[0].ClosestPoint(center) - center, out hit, first ? 3.5f : 2f, ground, QueryTriggerInteraction.Ignore))
            ClingToSurface(hit);
    }

    /// <summary>How far the mannequin can walk along the wall behind it, in steps of incrementLength.</summary>
    public float EvaluateMaxClingWalkDistance(Vector3 origin, Vector3 movementDirection, Vector3 backToWallDirection, float maxDistance, float incrementLength)
    {
        var eyeLevel = clingNormal * clungMovementTolerance;
        int ground = LayerMaskDefaults.Get(LMD.Environment);
        float distance = 0f;
        for (var position = origin; distance < maxDistance; distance += incrementLength, position += movementDirection * incrementLength)
        {
            if (!Physics.Raycast(new Ray(position + eyeLevel, backToWallDirection), out var side, clungMovementTolerance * 2f, ground, QueryTriggerInteraction.Ignore)
                || Vector3.Angle(side.normal, clingNormal) >= 5f
                || Physics.Raycast(new Ray(position + eyeLevel - movementDirection.normalized * 0.1f, movementDirection), out _, incrementLength * 1.25f, ground, QueryTriggerInteraction.Ignore))
                return distance - incrementLength * 1.5f;
        }
        return distance == 0f ? 0f : distance - incrementLength * 1.5f;
    }

    public void RelocateWhileClinging(ClungMannequinMovementDirection direction) { }
}

public class FadeOut : MonoBehaviour
{
    public AudioSource[] auds;
    public List<float> origVol;
    public bool fading;
    public bool distance;
    public GameObject player;

    /// <summary>Starts fading once the player is near (when distance is set), then lowers each source's volume.</summary>
    public void Update()
    {
        if (!fading && distance) fading = Vector3.Distance(player.transform.position, transform.position) < 10f;
        for (int i = 0; i < auds.Length; i++)
            auds[i].volume = fading ? auds[i].volume * 0.9f : origVol[i];
    }
}

public class Explosion : MonoBehaviour
{
    public Collider scol;

    public void FixedUpdate()
    {
        if (scol.bounds.size.x > 0f) CheckPortalOverlaps();
    }

    public void CheckPortalOverlaps() { }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public void Update() { }
}

namespace ULTRAKILL.Portal.Geometry
{
    public abstract class PortalShape { }

    public class PlaneShape : PortalShape
    {
        public float width;
        public float height;
    }
}

namespace ULTRAKILL.Portal
{
    public enum PortalSide { Enter, Exit }

    public class Portal : MonoBehaviour
    {
        public PortalShape shape;
        public Transform entry;
        public Transform exit;
        public int maxRecursions = 3;
        public bool supportInfiniteRecursion;
        public RenderTexture fakeEnterTex;
        public RenderTexture fakeExitTex;
    }

    public struct NativePortalScene
    {
        public bool valid;
        public NativeList<int> renderPortals;
    }

    public class PortalScene
    {
        public List<Portal[]> portalSequences = new List<Portal[]>();
        public List<bool> culledSequences = new List<bool>();
        public NativePortalScene nativeScene;

        /// <summary>Copies the live portals' recursion budgets into the native scene.</summary>
        public void Sync(List<Portal> portals)
        {
            nativeScene = new NativePortalScene { valid = true, renderPortals = new NativeList<int>(Allocator.Persistent) };
            foreach (var p in portals)
                if (p != null) nativeScene.renderPortals.Add(p.maxRecursions);
        }
    }

    public class PortalRenderV2 : MonoBehaviour
    {
        public PortalScene scene;
        public float minPortalPixelArea = 2f;
        public float maxDistance = float.MaxValue;
        public NativeList<int> renderDatas;
        public NativeList<int> onscreenPortalData;

        /// <summary>One render pass for the main view and one for each portal of the scene.</summary>
        public void Setup()
        {
            onscreenPortalData = new NativeList<int>(Allocator.Persistent);
            renderDatas = new NativeList<int>(Allocator.Persistent);
            renderDatas.Add(0);
            for (int i = 0; i < scene.nativeScene.renderPortals.Length; i++)
            {
                onscreenPortalData.Add(i);
                renderDatas.Add(scene.nativeScene.renderPortals[i]);
            }
        }

        /// <summary>Renders the camera it sits on once for each pass.</summary>
        public void Render()
        {
            var camera = GetComponent<Camera>();
            for (int i = 0; i < renderDatas.Length; i++) camera.Render();
        }

        public void DepthPrepass() { }
        public void UpdatePortalLights() { }
    }

    public class PortalManagerV2 : MonoSingleton<PortalManagerV2>
    {
        public Camera mainCamera;

        public void UpdatePortalAwareRenderers() { }
    }
}
