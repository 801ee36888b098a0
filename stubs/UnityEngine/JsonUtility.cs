// Stand-in for Unity's engine: JsonUtility with Unity's rules (public and [SerializeField] fields of serializable types, no properties or dictionaries), through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            NullValueHandling = NullValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            // A value of the wrong kind for a field is skipped, like Unity; malformed JSON still throws.
            Error = (sender, args) => { args.ErrorContext.Handled = true; },
        };

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, Formatting.None, _settings);
        }

        /// <summary>Throws ArgumentException for empty or malformed JSON, like Unity.</summary>
        public static T FromJson<T>(string json)
        {
            // Unity's FromJson refuses types derived from UnityEngine.Object, such as
            // MonoBehaviour, with an ArgumentException; this stub has no such check and hands any
            // T to Newtonsoft.
            object o = Parse(json).ToObject(typeof(T), JsonSerializer.Create(_settings));
            return (T)(o ?? Activator.CreateInstance(typeof(T), true));
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonSerializer.Create(_settings).Populate(Parse(json).CreateReader(), objectToOverwrite);
        }

        static JToken Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            try
            {
                // Date-like strings stay strings.
                var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                JToken token = JToken.ReadFrom(reader);
                while (reader.Read())
                    if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Additional text after the JSON value.");
                return token;
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // Unity's serializable field rule, shared with Instantiate.
        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType, true);
        }

        internal static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            // Other BCL types (DateTime, Dictionary, object, delegates ...) are not Unity-serializable.
            if (t.IsAbstract || t.IsInterface || t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerializedField(f)) yield return f;
        }

        sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                foreach (FieldInfo f in SerializedFields(objectType))
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) list.Add(f);
                return list;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                p.PropertyName = member.Name;
                Type ft = ((FieldInfo)member).FieldType;
                if (ft == typeof(string) || ft.IsArray || (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)))
                    p.ValueProvider = new NoNullProvider(p.ValueProvider, ft);
                return p;
            }
        }

        // Unity writes a null string as "" and a null array or list as [].
        sealed class NoNullProvider : IValueProvider
        {
            readonly IValueProvider _inner;
            readonly Type _type;
            public NoNullProvider(IValueProvider inner, Type type) { _inner = inner; _type = type; }
            public void SetValue(object target, object value) { _inner.SetValue(target, value); }

            public object GetValue(object target)
            {
                object v = _inner.GetValue(target);
                if (v != null) return v;
                if (_type == typeof(string)) return "";
                if (_type.IsArray) return Array.CreateInstance(_type.GetElementType(), 0);
                return Activator.CreateInstance(_type);
            }
        }
    }
}
