// Stand-in for the Unity engine's Resources (not available here; this is not the real engine).
// Under <program folder>/Resources: ScriptableObjects are JSON files, prefabs are layout files
// (see Layout.cs), TextAssets are .txt or .json files; sprites and clips are blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            Converters = { new AssetConverter() },
        };
        private static string owner;   // name of the asset being read: an inline object takes it

        internal static string FullPath(string path) { return Path.Combine(AppContext.BaseDirectory, "Resources", path); }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path) { return Load(path, typeof(Object)); }

        // The same asset object for the same path and type, as in Unity; null when there is no file.
        public static Object Load(string path, Type type)
        {
            string key = type.FullName + ":" + path;
            if (loaded.TryGetValue(key, out Object asset)) return asset;
            string file = FullPath(path);
            string name = Path.GetFileName(path);
            if (type == typeof(Sprite) || type == typeof(AudioClip))
            {
                asset = (Object)Activator.CreateInstance(type);
                asset.name = path;
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (!File.Exists(file + ".json")) return null;
                asset = ScriptableObject.CreateInstance(type);
                asset.name = name;
                loaded[key] = asset;
                string outer = owner;
                owner = name;
                JsonConvert.PopulateObject(File.ReadAllText(file + ".json"), asset, settings);
                owner = outer;
            }
            else if (type.IsAssignableFrom(typeof(GameObject)) && File.Exists(file + ".layout"))
            {
                asset = Layout.LoadPrefab(file + ".layout");
            }
            else if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                string text = File.Exists(file + ".txt") ? file + ".txt" : file + ".json";
                if (!File.Exists(text)) return null;
                asset = new TextAsset { text = File.ReadAllText(text), name = name };
            }
            if (asset != null) loaded[key] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }

        // Every asset of that type directly in the folder, ordered by file name.
        public static Object[] LoadAll(string path, Type type)
        {
            string folder = FullPath(path);
            if (!Directory.Exists(folder)) return new Object[0];
            return Directory.GetFiles(folder)
                .Select(Path.GetFileNameWithoutExtension).Distinct().OrderBy(n => n, StringComparer.Ordinal)
                .Select(n => Load(path + "/" + n, type)).Where(a => a != null).ToArray();
        }

        // Unity's serialization: public fields and [SerializeField] private ones, no properties.
        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    members.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField))));
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }
        }

        // A UnityEngine.Object field holds "@Path" (loaded as the field's type) or an inline object
        // (a fresh instance of the field's type, named like the asset that holds it).
        private sealed class AssetConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return typeof(Object).IsAssignableFrom(objectType); }
            public override bool CanWrite { get { return false; } }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                if (reader.TokenType == JsonToken.String) return Load(((string)reader.Value).TrimStart('@'), objectType);
                var inline = (Object)Activator.CreateInstance(objectType, true);
                inline.name = owner;
                serializer.Populate(reader, inline);
                return inline;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
        }
    }
}
