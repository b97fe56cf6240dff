// Stand-in for Unity: UnityEngine.JsonUtility over public and [SerializeField] fields: numbers, bools,
// strings, enums (as ints), arrays, List<T> and nested [Serializable] classes and structs. No properties,
// no dictionaries; a field missing from the text keeps its default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public partial class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                WriteObject(writer, obj, 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using JsonDocument document = JsonDocument.Parse(json, options);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            // A T deriving from MonoBehaviour or ScriptableObject is simply created with Activator
            // in this stub, whereas Unity throws an ArgumentException for such types and needs
            // FromJsonOverwrite onto an existing instance.
            object result = Activator.CreateInstance(typeof(T), true);
            ReadFields(document.RootElement, result, 0);
            return (T)result;
        }

        static IEnumerable<FieldInfo> Fields(Type p_type)
        {
            var chain = new List<Type>();
            for (Type t = p_type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSupported(f.FieldType)) continue;
                    yield return f;
                }
            }
        }

        static bool IsSupported(Type p_type)
        {
            if (p_type.IsPrimitive || p_type == typeof(string) || p_type.IsEnum) return true;
            if (p_type.IsArray) return p_type.GetArrayRank() == 1 && IsElementSupported(p_type.GetElementType());
            if (p_type.IsGenericType && p_type.GetGenericTypeDefinition() == typeof(List<>)) return IsElementSupported(p_type.GetGenericArguments()[0]);
            // Fields typed as a UnityEngine.Object are left out of the text entirely in this stub,
            // whereas Unity's ToJson writes each such reference as an object holding the
            // referenced instance ID.
            if (typeof(Object).IsAssignableFrom(p_type) || p_type.IsAbstract || p_type.IsInterface || p_type.IsPointer) return false;
            return p_type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(p_type) && !typeof(IEnumerable).IsAssignableFrom(p_type);
        }

        static bool IsElementSupported(Type p_type)
        {
            return !p_type.IsArray && !(p_type.IsGenericType && p_type.GetGenericTypeDefinition() == typeof(List<>)) && IsSupported(p_type);
        }

        static void WriteObject(Utf8JsonWriter p_writer, object p_obj, int p_depth)
        {
            p_writer.WriteStartObject();
            if (p_depth < MaxDepth)
            {
                foreach (FieldInfo f in Fields(p_obj.GetType()))
                {
                    p_writer.WritePropertyName(f.Name);
                    WriteValue(p_writer, f.FieldType, f.GetValue(p_obj), p_depth + 1);
                }
            }
            p_writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter p_writer, Type p_type, object p_value, int p_depth)
        {
            if (p_type == typeof(string))
            {
                p_writer.WriteStringValue((string)p_value ?? "");
            }
            else if (p_type == typeof(bool))
            {
                p_writer.WriteBooleanValue((bool)p_value);
            }
            else if (p_type == typeof(float) || p_type == typeof(double))
            {
                double d = Convert.ToDouble(p_value);
                if (!double.IsFinite(d)) p_writer.WriteNumberValue(0);
                else if (p_type == typeof(float)) p_writer.WriteNumberValue((float)p_value);
                else p_writer.WriteNumberValue(d);
            }
            else if (p_type == typeof(ulong))
            {
                p_writer.WriteNumberValue((ulong)p_value);
            }
            else if (p_type.IsPrimitive || p_type.IsEnum)
            {
                p_writer.WriteNumberValue(Convert.ToInt64(p_value));
            }
            else if (p_type.IsArray || p_type.IsGenericType)
            {
                Type element = p_type.IsArray ? p_type.GetElementType() : p_type.GetGenericArguments()[0];
                p_writer.WriteStartArray();
                if (p_value != null)
                {
                    foreach (object item in (IEnumerable)p_value) WriteValue(p_writer, element, item, p_depth);
                }
                p_writer.WriteEndArray();
            }
            else
            {
                WriteObject(p_writer, p_value ?? Activator.CreateInstance(p_type, true), p_depth);
            }
        }

        static void ReadFields(JsonElement p_element, object p_obj, int p_depth)
        {
            if (p_depth >= MaxDepth) return;
            foreach (FieldInfo f in Fields(p_obj.GetType()))
            {
                if (!p_element.TryGetProperty(f.Name, out JsonElement value)) continue;
                f.SetValue(p_obj, ReadValue(value, f.FieldType, f.GetValue(p_obj), p_depth + 1));
            }
        }

        static object ReadValue(JsonElement p_element, Type p_type, object p_existing, int p_depth)
        {
            JsonValueKind kind = p_element.ValueKind;
            if (p_type == typeof(string))
            {
                return kind == JsonValueKind.String ? p_element.GetString() : kind == JsonValueKind.Null ? "" : p_element.GetRawText();
            }
            if (p_type == typeof(bool))
            {
                if (kind == JsonValueKind.Number) return p_element.GetDouble() != 0;
                return kind == JsonValueKind.True;
            }
            if (p_type.IsEnum)
            {
                if (kind == JsonValueKind.String) return Enum.Parse(p_type, p_element.GetString(), true);
                return Enum.ToObject(p_type, kind == JsonValueKind.Number ? (long)p_element.GetDouble() : 0L);
            }
            if (p_type.IsPrimitive)
            {
                if (kind != JsonValueKind.Number) return p_existing ?? Activator.CreateInstance(p_type);
                if (p_type == typeof(float) || p_type == typeof(double)) return Convert.ChangeType(p_element.GetDouble(), p_type);
                if (p_type == typeof(ulong)) return p_element.GetUInt64();
                long integer = p_element.TryGetInt64(out long l) ? l : (long)p_element.GetDouble();
                return Convert.ChangeType(integer, p_type);
            }
            if (p_type.IsArray || p_type.IsGenericType)
            {
                if (kind != JsonValueKind.Array) return p_existing;
                Type element = p_type.IsArray ? p_type.GetElementType() : p_type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (JsonElement item in p_element.EnumerateArray()) items.Add(ReadValue(item, element, null, p_depth));
                if (p_type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(p_type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object obj = p_existing ?? Activator.CreateInstance(p_type, true);
            if (kind == JsonValueKind.Object) ReadFields(p_element, obj, p_depth);
            return obj;
        }
    }
}
