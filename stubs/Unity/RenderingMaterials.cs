// Stand-in for Unity's shaders and materials (UnityEngine.Shader, Material, MaterialPropertyBlock):
// nothing is rendered; property values are held by property id so a host can read them back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// No shader files exist here, so every name is found: the first request makes a shader
        /// holding that name and later requests get the same one. An empty name finds nothing.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader(name);
                    Loaded[name] = shader;
                }

                return shader;
            }
        }

        /// <summary>One id per property name for the whole run, numbered in order of first use.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name] = id;
                }

                return id;
            }
        }
    }

    /// <summary>Property values by id, shared by materials, property blocks and renderers.</summary>
    internal sealed class ShaderValues
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public bool Has(int id) => _floats.ContainsKey(id) || _colors.ContainsKey(id) || _textures.ContainsKey(id);

        public void SetFloat(int id, float value) => _floats[id] = value;

        public void SetColor(int id, Color value) => _colors[id] = value;

        public Color GetColor(int id) => _colors.TryGetValue(id, out Color value) ? value : default;

        public void SetTexture(int id, Texture value) => _textures[id] = value;

        public void Clear()
        {
            _floats.Clear();
            _colors.Clear();
            _textures.Clear();
        }

        public void CopyFrom(ShaderValues source)
        {
            Clear();
            foreach (KeyValuePair<int, float> pair in source._floats) _floats[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Color> pair in source._colors) _colors[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Texture> pair in source._textures) _textures[pair.Key] = pair.Value;
        }
    }

    public class Material : Object
    {
        private const string UrpShaderPrefix = "Universal Render Pipeline/";
        private const string UrpMainColor = "_BaseColor";
        private const string MainColor = "_Color";

        private readonly ShaderValues _values = new ShaderValues();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of the source: its shader, name, property values and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values.CopyFrom(source._values);
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }

        /// <summary>
        /// The main colour property: _BaseColor under the URP shaders, which mark it as their main
        /// colour, and _Color under any other shader.
        /// </summary>
        public Color color
        {
            get => GetColor(MainColorName);
            set => SetColor(MainColorName, value);
        }

        private string MainColorName =>
            shader != null && shader.name.StartsWith(UrpShaderPrefix, StringComparison.Ordinal) ? UrpMainColor : MainColor;

        /// <summary>True once the property holds a value, set here or copied from a source material.</summary>
        public bool HasProperty(string name) => _values.Has(Shader.PropertyToID(name));

        public bool HasProperty(int nameID) => _values.Has(nameID);

        public void SetFloat(string name, float value) => _values.SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => _values.SetFloat(nameID, value);

        public void SetColor(string name, Color value) => _values.SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => _values.SetColor(nameID, value);

        public Color GetColor(string name) => _values.GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => _values.GetColor(nameID);

        public void SetTexture(string name, Texture value) => _values.SetTexture(Shader.PropertyToID(name), value);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderValues Values = new ShaderValues();

        public void SetFloat(int nameID, float value) => Values.SetFloat(nameID, value);

        public void SetColor(int nameID, Color value) => Values.SetColor(nameID, value);
    }
}
