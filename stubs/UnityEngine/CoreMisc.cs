// Stand-in for Unity (UnityEngine): Time, Debug, JsonUtility and UnityEngine.SceneManagement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using StandIn;

namespace UnityEngine
{
    /// <summary>Simulated time of the stand-in loop (StandIn.Engine): frames of 1/60 s, fixed steps of 0.02 s.</summary>
    public static class Time
    {
        /// <summary>Frame time; inside FixedUpdate the fixed time, as in Unity.</summary>
        public static float time => Engine.inFixed ? Engine.FixedTime : Engine.FrameTime;
        /// <summary>1/60 during frames, 0.02 inside FixedUpdate.</summary>
        public static float deltaTime => Engine.inFixed ? (float)Engine.FixedDelta : (float)Engine.FrameDelta;
        public static float fixedTime => Engine.FixedTime;
        public static float fixedDeltaTime => (float)Engine.FixedDelta;
        public static float unscaledTime => Engine.FrameTime;
    }

    /// <summary>Console output: every message is one line on standard output (read at call time).</summary>
    public static class Debug
    {
        private static void Write(object message) => Console.Out.WriteLine(message?.ToString() ?? "Null");
        public static void Log(object message) => Write(message);
        /// <summary>
        /// Writes the message to standard output exactly as Log does, with no error marking, unlike
        /// Unity, which records it in the console as an error.
        /// </summary>
        public static void LogError(object message) => Write(message);
    }

    /// <summary>FromJson fills the public and [SerializeField] fields present in the JSON, recursively; absent fields keep their initializers.</summary>
    public static class JsonUtility
    {
        private static readonly JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        private static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using JsonDocument doc = JsonDocument.Parse(json, options);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            return Read(doc.RootElement, type, 0);
        }

        private static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
                ? RuntimeHelpers.GetUninitializedObject(t) : Activator.CreateInstance(t, true);

        private static void Fill(object target, JsonElement e, int depth)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!e.TryGetProperty(f.Name, out JsonElement value)) continue;
                    if (typeof(Object).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(target, Read(value, f.FieldType, depth + 1));
                }
        }

        private static object Read(JsonElement e, Type t, int depth)
        {
            Type nullable = Nullable.GetUnderlyingType(t);
            if (nullable != null) return e.ValueKind == JsonValueKind.Null ? null : Read(e, nullable, depth);
            if (t == typeof(string)) return e.ValueKind switch { JsonValueKind.String => e.GetString(), JsonValueKind.Null => null, _ => e.GetRawText() };
            if (t == typeof(bool)) return e.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Number => e.GetDouble() != 0, _ => false };
            if (t.IsEnum)
            {
                if (e.ValueKind == JsonValueKind.String) return Enum.Parse(t, e.GetString(), true);
                return Enum.ToObject(t, e.ValueKind == JsonValueKind.Number ? (long)e.GetDouble() : 0L);
            }
            if (t.IsPrimitive || t == typeof(decimal))
            {
                double d = e.ValueKind switch
                {
                    JsonValueKind.Number => e.GetDouble(),
                    JsonValueKind.String => double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : 0,
                    JsonValueKind.True => 1,
                    _ => 0,
                };
                return Convert.ChangeType(t == typeof(float) || t == typeof(double) || t == typeof(decimal) ? d : Math.Truncate(d), t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray)
            {
                if (e.ValueKind != JsonValueKind.Array) return null;
                Type et = t.GetElementType();
                var a = Array.CreateInstance(et, e.GetArrayLength()); int i = 0;
                foreach (JsonElement item in e.EnumerateArray()) a.SetValue(Read(item, et, depth + 1), i++);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (e.ValueKind != JsonValueKind.Array) return null;
                Type et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (JsonElement item in e.EnumerateArray()) list.Add(Read(item, et, depth + 1));
                return list;
            }
            if (e.ValueKind != JsonValueKind.Object || depth > 10 || t.IsAbstract || t.IsInterface) return t.IsValueType ? Activator.CreateInstance(t) : null;
            // Builds any class or struct it meets, whether or not the type is marked
            // [Serializable], unlike Unity, which leaves fields of custom class types that lack
            // that attribute unfilled.
            object obj = Create(t);
            Fill(obj, e, depth);
            return obj;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    /// <summary>One scene: the stage the host runs.</summary>
    public static class SceneManager
    {
        /// <summary>
        /// Always returns a new scene named "stage", whatever has been loaded, unlike Unity, which
        /// returns the scene currently set active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene("stage");
    }
}
