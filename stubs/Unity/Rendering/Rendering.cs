// Stand-in for the Unity engine's rendering: plain holders for textures, cameras, lights,
// materials, meshes and renderers. Nothing is drawn. Written for this project.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Gives each type a handful of members, mostly auto-properties with set defaults that keep
    /// whatever is assigned, while its few methods either do nothing or return fixed results.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            _pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// The body is empty, so nothing is uploaded; in Unity, Apply sends the pixels set on the
        /// CPU side to the texture's GPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }

        /// <summary>
        /// This always reports success and allocates nothing, whereas Unity's Create makes the
        /// GPU-side texture and can return false.
        /// </summary>
        public bool Create()
        {
            return true;
        }

        /// <summary>
        /// This does nothing, unlike Unity, where Release frees the texture's GPU resources.
        /// </summary>
        public void Release()
        {
        }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Shader : Object
    {
        // The engine's built-in shaders, which Shader.Find can always find.
        private static readonly string[] BuiltIn = { "Hidden/Internal-Colored", "Standard", "UI/Default", "Sprites/Default" };

        public static Shader Find(string name)
        {
            // Only the four names in BuiltIn are found and any other name gives null, while Unity
            // finds any shader that is included in the build or loaded.
            return System.Array.IndexOf(BuiltIn, name) >= 0 ? new Shader { name = name } : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }

        public void SetInt(string name, int value)
        {
            _values[name] = value;
        }

        public void SetColor(string name, Color value)
        {
            _values[name] = value;
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public RenderTexture targetTexture { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        // The game's items carry no level-of-detail sets.
        public LOD[] GetLODs()
        {
            // This always returns an empty array, unlike Unity, which returns the LOD levels set
            // on the group.
            return new LOD[0];
        }
    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { Zero = 0, One = 1 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>The pipeline the game renders with; set by the game's settings.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public class ScriptableRendererData : ScriptableObject
    {
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; set; } = true;
    }

    public class UniversalRendererData : ScriptableRendererData
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
        public LayerMask opaqueLayerMask { get; set; } = -1;
        public LayerMask transparentLayerMask { get; set; } = -1;
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>The renderers the pipeline offers, as the game's settings list them.</summary>
        public ScriptableRendererData[] renderers = new ScriptableRendererData[0];

        public System.ReadOnlySpan<ScriptableRendererData> rendererDataList
        {
            get { return renderers; }
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; }
        private int _rendererIndex = -1;

        public void SetRenderer(int index)
        {
            _rendererIndex = index;
        }
    }

    public static class CameraExtensions
    {
        // Every camera of the pipeline carries this component; it is added on first ask.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            UniversalAdditionalCameraData data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
