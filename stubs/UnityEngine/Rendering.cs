// Plain stand-in for the Unity engine's rendering, audio and asset types. Nothing is drawn: each
// type only holds the data the scripts set. No art ships, so Resources finds nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum LightType { Spot, Directional, Point }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextAlignment { Left, Center, Right }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a new blank shader, while Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "White" };
        public static Texture2D grayTexture { get; } = new Texture2D { name = "Gray" };
    }

    public class Font : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// color and mainTexture are kept apart from the property table, so GetTexture does not see
        /// mainTexture. In Unity they are shorthands for the main colour and texture properties.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        /// <summary>
        /// Every name counts as present, while Unity answers by the shader's real properties.
        /// </summary>
        public bool HasProperty(string propertyName)
        {
            return true;
        }

        public void SetColor(string propertyName, Color value)
        {
            properties[propertyName] = value;
        }

        public void SetFloat(string propertyName, float value)
        {
            properties[propertyName] = value;
        }

        public void SetTexture(string propertyName, Texture value)
        {
            properties[propertyName] = value;
        }

        public Texture GetTexture(string propertyName)
        {
            return properties.TryGetValue(propertyName, out object value) ? value as Texture : null;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[1];

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }

        /// <summary>
        /// Gives the shared material itself. Unity's getter instead makes this renderer its own
        /// copy.
        /// </summary>
        public Material material
        {
            get { return shared[0]; }
            set { shared = new[] { value }; }
        }

        public Material sharedMaterial
        {
            get { return shared[0]; }
            set { shared = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])shared.Clone(); }
            set { shared = (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public bool legacy { get; set; }
    }

    public sealed class AnimationState
    {
        public float speed { get; set; } = 1f;
    }

    public sealed class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

        public WrapMode wrapMode { get; set; }

        public AnimationState this[string clipName] => states.TryGetValue(clipName, out AnimationState state) ? state : null;

        public void AddClip(AnimationClip clip, string newName)
        {
            states[newName] = new AnimationState();
        }

        /// <summary>
        /// Nothing plays: the clip is ignored and only whether the name was added is returned.
        /// </summary>
        public bool Play(string clipName)
        {
            return states.ContainsKey(clipName);
        }
    }

    public sealed class Animator : Behaviour
    {
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }

        public static Object[] LoadAll(string path)
        {
            return new Object[0];
        }

        /// <summary>Engine built-ins (such as the default UI font) exist, as blank placeholders.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            T resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }
    }
}
