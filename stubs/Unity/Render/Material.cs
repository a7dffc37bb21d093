// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (properties kept by name, nothing drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive, BakedEmissive, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        // The shaders this stand-in knows, with their properties (C colour, F float, T texture) and render queue.
        static readonly Dictionary<string, (string props, int queue)> known = new()
        {
            ["Standard"] = ("C_Color C_EmissionColor F_Metallic F_Glossiness F_Mode F_SrcBlend F_DstBlend F_ZWrite T_MainTex T_EmissionMap", 2000),
            ["Sprites/Default"] = ("C_Color T_MainTex", 3000),
            ["UI/Default"] = ("C_Color T_MainTex", 3000),
            ["Hidden/Internal-Colored"] = ("C_Color F_SrcBlend F_DstBlend F_Cull F_ZWrite F_ZTest", 2000),
            ["Legacy Shaders/Particles/Additive"] = ("C_TintColor T_MainTex", 3000),
        };
        static readonly Dictionary<string, Shader> found = new();
        static readonly Dictionary<string, int> ids = new();
        internal string[] props; internal int queue;

        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out var s)) return s;
            // Only the names in known resolve, so most shaders Unity can find give null here.
            if (!known.TryGetValue(name, out var k)) return null;
            return found[name] = new Shader { name = name, props = k.props.Split(' '), queue = k.queue };
        }
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        internal static string NameOf(int id) { foreach (var kv in ids) if (kv.Value == id) return kv.Key; return null; }
        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int i) => props[i].Substring(1);
        public int GetPropertyNameId(int i) => PropertyToID(GetPropertyName(i));
        /// <summary>
        /// Properties not marked C or T all read as Float; Unity can also report Vector and Range,
        /// which this stub never does.
        /// </summary>
        public ShaderPropertyType GetPropertyType(int i) => props[i][0] == 'C' ? ShaderPropertyType.Color : props[i][0] == 'T' ? ShaderPropertyType.Texture : ShaderPropertyType.Float;
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        /// <summary>
        /// Plain fields, separate from any texture or float property, whereas Unity keeps them in
        /// the main texture's scale-and-offset vector.
        /// </summary>
        public Vector2 mainTextureOffset, mainTextureScale = Vector2.one;
        public Dictionary<string, Color> colors = new();
        public Dictionary<string, float> floats = new();
        public Dictionary<string, Texture> textures = new();
        public HashSet<string> keywords = new();

        public Material(Shader s)
        {
            shader = s; name = s != null ? s.name : "";
            renderQueue = s != null ? s.queue : 2000;
            if (s != null) foreach (var p in s.props) if (p[0] == 'C') colors[p.Substring(1)] = p == "C_EmissionColor" ? Color.black : Color.white;
        }
        public Material(Material m)
        {
            shader = m.shader; name = m.name; renderQueue = m.renderQueue; globalIlluminationFlags = m.globalIlluminationFlags;
            mainTextureOffset = m.mainTextureOffset; mainTextureScale = m.mainTextureScale;
            colors = new(m.colors); floats = new(m.floats); textures = new(m.textures); keywords = new(m.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => textures.GetValueOrDefault("_MainTex"); set => textures["_MainTex"] = value; }
        public bool HasProperty(string n) => colors.ContainsKey(n) || floats.ContainsKey(n) || textures.ContainsKey(n) || (shader != null && System.Array.Exists(shader.props, p => p.Substring(1) == n));
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public Color GetColor(string n) => colors.GetValueOrDefault(n);
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetColor(string n, Color c) => colors[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public float GetFloat(string n) => floats.GetValueOrDefault(n);
        public void SetFloat(string n, float f) => floats[n] = f;
        public void SetInt(string n, int i) => floats[n] = i;
        public void SetTexture(string n, Texture t) => textures[n] = t;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class MaterialPropertyBlock
    {
        public Dictionary<int, Color> colors = new();
        public Dictionary<int, float> floats = new();
        public void Clear() { colors.Clear(); floats.Clear(); }
        public void SetFloat(int id, float f) => floats[id] = f;
        public void SetColor(int id, Color c) => colors[id] = c;
        public void SetColor(string n, Color c) => colors[Shader.PropertyToID(n)] = c;
    }
}
