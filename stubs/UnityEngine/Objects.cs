// Stand-in for the Unity engine, which can't be had here: game objects, their components, sprites
// and textures. Nothing is rendered; textures keep their pixels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect }
    public enum CameraClearFlags { SolidColor = 2 }

    /// <summary>Marks a static method that the player calls once when the game starts.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    public class Object
    {
        public string name;

        /// <summary>A destroyed game object's components leave the frame loop at once.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) Engine.Remove(go);
        }

        public static T FindAnyObjectByType<T>() where T : MonoBehaviour => Engine.behaviours.OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>A MonoBehaviour's Awake runs before this returns.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            Engine.Add(c);
            return c;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Quaternion rotation = Quaternion.Euler(0f, 0f, 0f);
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its first yield; the rest runs at the end of the frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.endOfFrame.Add(routine);
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public int sortingOrder;
        public bool enabled = true;
    }

    public sealed class Camera : Component
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public Color backgroundColor;
        public CameraClearFlags clearFlags;

        /// <summary>The live camera tagged MainCamera.</summary>
        public static Camera main => Engine.cameras.FirstOrDefault(c => c.gameObject.activeSelf && c.gameObject.tag == "MainCamera");

        /// <summary>Orthographic: the view, orthographicSize high and as wide as the screen's
        /// aspect makes it, spans the screen's pixels from its bottom left.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            float halfH = orthographicSize, halfW = orthographicSize * Screen.width / Screen.height;
            return new Vector3((p.x - c.x) / halfW * Screen.width / 2f + Screen.width / 2f,
                (p.y - c.y) / halfH * Screen.height / 2f + Screen.height / 2f, p.z - c.z);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom left.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>pivot is given as a fraction of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public abstract class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    /// <summary>Pixels run row by row from the bottom left.</summary>
    public sealed class Texture2D : Texture
    {
        readonly TextureFormat format;
        readonly Color32[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return white;
            }
        }

        static byte Byte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);

        public void SetPixel(int x, int y, Color color)
            => pixels[y * width + x] = new Color32(Byte(color.r), Byte(color.g), Byte(color.b), Byte(color.a));

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++) SetPixel(i % width, i / width, colors[i]);
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>Nothing is uploaded: the pixels are already where they are read.</summary>
        public void Apply()
        {
        }

        /// <summary>Copies the screen, which holds the main camera's background colour since
        /// nothing is rendered.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Camera cam = Camera.main;
            Color bg = cam != null ? cam.backgroundColor : Color.black;
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    SetPixel(destX + x, destY + y, bg);
        }

        public byte[] EncodeToPNG()
        {
            bool alpha = format == TextureFormat.RGBA32;
            PngBuilder png = PngBuilder.Create(width, height, alpha);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    // PNG rows run from the top.
                    png.SetPixel(new Pixel(c.r, c.g, c.b, alpha ? c.a : (byte)255, false), x, height - 1 - y);
                }
            }
            using (var stream = new MemoryStream())
            {
                png.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
