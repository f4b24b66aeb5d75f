// Stand-in for the Unity engine's scene and prefab files (not available here; this is not the real
// engine). A layout is a plain text file, one object a line, two spaces of indent a level:
//   # comment
//   Name : Component Component(field=value, field2="text, with commas")
//     -InactiveChild : Button
//     Instance < Prefab/Path : Transform(position=10;20)
// Values: numbers, bool, text, enum names, x;y[;z] vectors, r;g;b[;a] colours, @Path assets,
// arrays as a;b;c or @Folder (every asset in that Resources folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Parses indented layout text into LayoutNode trees, caching each file's result by path, and
    /// builds GameObjects from them, finding component types by name and setting their fields or
    /// writable properties by reflection from the text values. A line that refers to a prefab with
    /// " &lt; Path" first builds that prefab's own layout, then renames it and applies the line's
    /// component values over the components the prefab already has. BuildScene and Instantiate
    /// raise EngineHost.building while they build, so no Awake or OnEnable runs until the whole
    /// tree exists. LoadScene then activates the scene roots, and Instantiate activates its copy
    /// itself.
    /// </summary>
    internal sealed class LayoutNode
    {
        public string name, prefab;
        public bool inactive;
        public readonly List<(string type, List<(string member, string value)> values)> components = new List<(string, List<(string, string)>)>();
        public readonly List<LayoutNode> children = new List<LayoutNode>();
    }

    internal static class Layout
    {
        private static readonly Dictionary<string, List<LayoutNode>> files = new Dictionary<string, List<LayoutNode>>();
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static List<GameObject> BuildScene(string name)
        {
            List<LayoutNode> roots = Parse(Path.Combine(AppContext.BaseDirectory, "Scenes", name + ".layout"));
            EngineHost.building++;
            try
            {
                return roots.Select(node => Build(node, null, true)).ToList();
            }
            finally
            {
                EngineHost.building--;
            }
        }

        internal static GameObject LoadPrefab(string file) { return Build(Parse(file)[0], null, false); }

        // A fresh copy built from the original's layout; Awake runs once the whole copy exists.
        internal static Object Instantiate(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            GameObject copy;
            EngineHost.building++;
            try
            {
                // The copy is rebuilt from the layout node the original was built from, so
                // anything changed on the original at run time, such as field values or added
                // children, is not carried over. This is unlike Unity, whose Instantiate copies
                // the original's current state.
                copy = Build(source.source, parent, true);
            }
            finally
            {
                EngineHost.building--;
            }
            copy.name = source.name + "(Clone)";
            copy.active = source.activeSelf;
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            if (copy.activeInHierarchy) EngineHost.Activate(copy);
            return original is Component c ? copy.components[source.components.IndexOf(c)] : copy;
        }

        private static GameObject Build(LayoutNode node, Transform parent, bool inScene)
        {
            GameObject go;
            if (node.prefab != null)
            {
                go = Build(Parse(Resources.FullPath(node.prefab) + ".layout")[0], parent, inScene);
                go.name = node.name;
            }
            else
            {
                go = new GameObject(node.name, inScene);
                if (parent != null) go.transform.SetParent(parent, false);
            }
            if (node.inactive) go.active = false;
            go.source = node;

            // Components already there (the transform, a prefab's own) take the values; others are added.
            int present = go.components.Count;
            foreach (var (typeName, values) in node.components)
            {
                Type type = FindType(typeName);
                Component c = go.components.Take(present).FirstOrDefault(type.IsInstanceOfType) ?? go.AddComponent(type);
                foreach (var (member, value) in values) Set(c, member, value);
            }
            foreach (LayoutNode child in node.children) Build(child, go.transform, inScene);
            return go;
        }

        // Game classes first (the "Game" assembly, then any other loaded one), then the stand-ins.
        private static Type FindType(string name)
        {
            if (types.TryGetValue(name, out Type found)) return found;
            Assembly stubs = typeof(Component).Assembly;
            var assemblies = new List<Assembly>();
            try
            {
                assemblies.Add(Assembly.Load("Game"));
            }
            catch (FileNotFoundException)
            {
            }
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies().Where(a => a != stubs));
            assemblies.Add(stubs);
            foreach (Assembly a in assemblies)
                foreach (string ns in new[] { "", "UnityEngine.", "UnityEngine.UI." })
                {
                    found = a.GetType(ns + name);
                    if (found != null && typeof(Component).IsAssignableFrom(found)) return types[name] = found;
                }
            throw new TypeLoadException("Layout names an unknown component: " + name);
        }

        // A field (public or private, any base class) or a settable property.
        private static void Set(object target, string member, string raw)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(member, flags);
                if (field != null)
                {
                    field.SetValue(target, Value(raw, field.FieldType));
                    return;
                }
                PropertyInfo property = t.GetProperty(member, flags);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, Value(raw, property.PropertyType));
                    return;
                }
            }
            throw new MissingMemberException(target.GetType().Name, member);
        }

        private static object Value(string raw, Type type)
        {
            if (type == typeof(string)) return raw;
            if (type.IsEnum) return Enum.Parse(type, raw);
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                Object[] assets = raw.StartsWith("@") && !raw.Contains(";") && Directory.Exists(Resources.FullPath(raw.Substring(1)))
                    ? Resources.LoadAll(raw.Substring(1), element) : null;
                string[] parts = raw.Split(';');
                Array array = Array.CreateInstance(element, assets != null ? assets.Length : parts.Length);
                for (int i = 0; i < array.Length; i++) array.SetValue(assets != null ? assets[i] : Value(parts[i].Trim(), element), i);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type)) return Resources.Load(raw.Substring(1), type);
            if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Color))
            {
                float[] f = raw.Split(';').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (type == typeof(Vector2)) return new Vector2(f[0], f[1]);
                if (type == typeof(Vector3)) return new Vector3(f[0], f[1], f.Length > 2 ? f[2] : 0f);
                return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
            }
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }

        private static List<LayoutNode> Parse(string file)
        {
            if (files.TryGetValue(file, out List<LayoutNode> roots)) return roots;
            roots = new List<LayoutNode>();
            var open = new List<LayoutNode>();   // open[depth]: the last object read at that depth
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.TrimEnd();
                string text = line.TrimStart();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                int depth = (line.Length - text.Length) / 2;
                LayoutNode node = ParseLine(text);
                if (depth == 0) roots.Add(node);
                else open[depth - 1].children.Add(node);
                open.RemoveRange(depth, open.Count - depth);
                open.Add(node);
            }
            return files[file] = roots;
        }

        private static LayoutNode ParseLine(string text)
        {
            var node = new LayoutNode { inactive = text.StartsWith("-") };
            if (node.inactive) text = text.Substring(1);
            int colon = text.IndexOf(" : "), arrow = text.IndexOf(" < ");
            int end = colon < 0 ? arrow : arrow < 0 ? colon : Math.Min(colon, arrow);
            if (end < 0) end = text.Length;
            node.name = text.Substring(0, end).Trim();
            string rest = text.Substring(end);
            if (rest.StartsWith(" < "))
            {
                rest = rest.Substring(3);
                colon = rest.IndexOf(" : ");
                node.prefab = (colon < 0 ? rest : rest.Substring(0, colon)).Trim();
                rest = colon < 0 ? "" : rest.Substring(colon);
            }
            if (rest.StartsWith(" : ")) ParseComponents(rest.Substring(3), node);
            return node;
        }

        // "Comp Comp(member=value, member="quoted, text")"
        private static void ParseComponents(string s, LayoutNode node)
        {
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == ' ')
                {
                    i++;
                    continue;
                }
                int start = i;
                while (i < s.Length && s[i] != '(' && s[i] != ' ') i++;
                var values = new List<(string, string)>();
                node.components.Add((s.Substring(start, i - start), values));
                if (i >= s.Length || s[i] != '(') continue;
                i++;
                while (i < s.Length && s[i] != ')')
                {
                    int equals = s.IndexOf('=', i);
                    string member = s.Substring(i, equals - i).Trim(' ', ',');
                    i = equals + 1;
                    while (s[i] == ' ') i++;
                    string value;
                    if (s[i] == '"')
                    {
                        int close = s.IndexOf('"', i + 1);
                        value = s.Substring(i + 1, close - i - 1);
                        i = close + 1;
                        while (s[i] != ',' && s[i] != ')') i++;
                    }
                    else
                    {
                        start = i;
                        while (s[i] != ',' && s[i] != ')') i++;
                        value = s.Substring(start, i - start).Trim();
                    }
                    values.Add((member, value));
                    if (s[i] == ',') i++;
                }
                i++;
            }
        }
    }
}
