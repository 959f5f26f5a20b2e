// A plain stand-in for the Unity engine: saved prefs, JSON and native arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> data;
        static string loaded;
        static Dictionary<string, object> D
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("WATERLINE_PREFS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Waterline", "prefs.json");
                // The store is reread whenever WATERLINE_PREFS names a different path, and unsaved
                // values for the old path are lost; Unity keeps one store for the whole app.
                if (p == loaded) return data;
                loaded = p;
                data = new Dictionary<string, object>();
                if (File.Exists(p))
                    foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(p)))
                        data[kv.Key] = kv.Value.ValueKind == JsonValueKind.Number ? kv.Value.GetInt32() : kv.Value.GetString();
                return data;
            }
        }
        public static string GetString(string key, string defaultValue = "") => D.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => D.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetString(string key, string value) => D[key] = value;
        public static void SetInt(string key, int value) => D[key] = value;
        public static bool HasKey(string key) => D.ContainsKey(key);
        public static void DeleteKey(string key) => D.Remove(key);
        public static void DeleteAll() => D.Clear();
        public static void Save()
        {
            var d = D;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(loaded)));
            File.WriteAllText(loaded, JsonSerializer.Serialize(d));
        }
    }

    public static partial class JsonUtility
    {
        /// <summary>
        /// A null object throws here on GetType, whereas Unity's ToJson returns an empty string.
        /// </summary>
        public static string ToJson(object obj) { var sb = new StringBuilder(); Write(sb, obj, obj.GetType()); return sb.ToString(); }
        public static T FromJson<T>(string json) { using var d = JsonDocument.Parse(json); return (T)Read(d.RootElement, typeof(T)); }

        static Type Elem(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static bool Ok(Type t) => t == typeof(string) || t.IsEnum || t.IsPrimitive && t != typeof(char) && t != typeof(IntPtr) && t != typeof(UIntPtr)
            || (Elem(t) is Type e ? Elem(e) == null && Ok(e) : t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"));
        static IEnumerable<FieldInfo> Fields(Type t) => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Ok(f.FieldType));

        static void Write(StringBuilder sb, object v, Type t)
        {
            if (t == typeof(string))
            {
                sb.Append('"');
                foreach (char c in (string)v ?? "")
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append(c == '\n' ? "\\n" : c == '\r' ? "\\r" : c == '\t' ? "\\t" : "\\u" + ((int)c).ToString("x4"));
                    else sb.Append(c);
                sb.Append('"');
            }
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v));
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (Elem(t) is Type e)
            {
                sb.Append('[');
                int i = 0;
                if (v != null) foreach (var x in (IList)v) { if (i++ > 0) sb.Append(','); Write(sb, x, e); }
                sb.Append(']');
            }
            else
            {
                sb.Append('{');
                v ??= Activator.CreateInstance(t);
                int i = 0;
                foreach (var f in Fields(t))
                {
                    if (i++ > 0) sb.Append(',');
                    Write(sb, f.Name, typeof(string));
                    sb.Append(':');
                    Write(sb, f.GetValue(v), f.FieldType);
                }
                sb.Append('}');
            }
        }

        static object Read(JsonElement j, Type t)
        {
            if (t == typeof(string)) return j.GetString();
            if (t.IsEnum) return Enum.ToObject(t, j.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(j.GetRawText(), t, CultureInfo.InvariantCulture);
            if (Elem(t) is Type e)
            {
                var l = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                foreach (var x in j.EnumerateArray()) l.Add(Read(x, e));
                if (!t.IsArray) return l;
                var a = Array.CreateInstance(e, l.Count);
                l.CopyTo(a, 0);
                return a;
            }
            object o = Activator.CreateInstance(t);
            var fields = Fields(t).ToDictionary(f => f.Name);
            foreach (var p in j.EnumerateObject())
                if (fields.TryGetValue(p.Name, out var f)) f.SetValue(o, Read(p.Value, f.FieldType));
            return o;
        }
    }
}
namespace Unity.Collections
{
    public partial struct NativeArray<T>
    {
        T[] a;
        public NativeArray(int length, Allocator allocator) { a = new T[length]; }
        public int Length => a.Length;
        public bool IsCreated => a != null;
        public void Dispose() => a = null;
    }
    public enum Allocator { Persistent }
}
