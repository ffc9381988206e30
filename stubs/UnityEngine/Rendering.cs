// Stand-in for the Unity engine: textures, sprites, materials, renderers, camera, canvas and UI (Image, CanvasGroup, TextMeshProUGUI), plain; only what the plug-ins and the other stand-ins call.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Bilinear
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Takes the size from a PNG's IHDR chunk. Returns false and leaves the texture as it was
        /// when the bytes are no PNG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data is null || data.Length < 24 ||
                !data.AsSpan(0, 8).SequenceEqual(PngSignature) ||
                data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R')
                return false;

            var width = ReadBigEndian(data, 16);
            var height = ReadBigEndian(data, 20);
            if (width <= 0 || height <= 0)
                return false;
            tex.width = width;
            tex.height = height;
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset) =>
            data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }

    /// <summary>Holds nothing of its texture here; only its name and lifetime are used.</summary>
    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new();
    }

    public class Material : Object
    {
    }

    /// <summary>Not a Behaviour in the engine either.</summary>
    public class Renderer : Component
    {
        [SerializeField] private Material[] m_sharedMaterials = Array.Empty<Material>();

        /// <summary>Copies on get and set, like the engine.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_sharedMaterials.Clone();
            set => m_sharedMaterials = value is null ? Array.Empty<Material>() : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
    }

    public class Animator : Behaviour
    {
    }

    public class LODGroup : Component
    {
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }

    public class Canvas : Behaviour
    {
    }

    public class CanvasRenderer : Component
    {
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Base of the UI graphics; a GameObject created with one gets a RectTransform.</summary>
    public abstract class Graphic : Behaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
        public float fillAmount = 1f;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = string.Empty;
    }
}
