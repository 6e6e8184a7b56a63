// Stand-in for the Unity engine's rendering side: cameras and their callbacks, renderers, meshes,
// materials, shaders and textures, with no GPU behind them; the immediate-mode GUI records what
// was drawn in the frame.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum OpaqueSortMode { Default, FrontToBack, NoDistanceSort }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Null }

    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        /// <summary>Null: the built-in renderer.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public struct LocalKeywordSpace
    {
        public string[] keywordNames;
    }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public OpaqueSortMode opaqueSortMode { get; set; }

        /// <summary>Renders this camera now.</summary>
        public void Render() => Draw();

        // Also what the engine does for every enabled camera at the end of each frame.
        internal void Draw()
        {
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }
    }

    public class Mesh : Object { }

    public class Shader : Object
    {
        public LocalKeywordSpace keywordSpace { get; set; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Visibility here means only enabled and active, unlike Unity, where it also requires some
        /// camera to see the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public bool isPartOfStaticBatch { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white", width = 4, height = 4 };
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored here, unlike Unity, which stores them on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Frees the GPU side; there is none here.</summary>
        public void Release() { }
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
    }

    public enum TextAnchor { UpperLeft }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        /// <summary>What was drawn in the current frame, in order, so the host can show the screen.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>
        /// Position and style are ignored and only the text is recorded, unlike Unity, which draws
        /// the label.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);

        public static void DrawTexture(Rect position, Texture image) => Drawn.Add($"[{image.name} texture at {position}]");
    }
}
