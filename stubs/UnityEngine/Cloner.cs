// Stand-in for Unity's engine: what Object.Instantiate does (copies the object, its children and its components' serialized fields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent)
        {
            if ((object)original == null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)MemberwiseCopy(original);
                copy._instanceId = Object.NewId();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in pairs) CopyFields(kv.Key, kv.Value, map);

            if (parent != null) root.transform.SetParent(parent, false);
            else root.transform.position = srcGo.transform.position;

            root._activeSelf = srcGo._activeSelf;
            EngineLoop.RefreshTree(root);
            return original is GameObject ? root : (Object)map[original];
        }

        // Objects are built inactive so no Awake runs before every field is copied.
        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go._activeSelf = false;
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            pairs.Add(new KeyValuePair<Component, Component>(src.transform, go.transform));
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._go = go;
                go._components.Add(nc);
                if (nc is MonoBehaviour mb) EngineLoop.Register(mb);
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (Transform child in src.transform._children)
            {
                if (child._go._destroyed) continue;
                GameObject cg = CopyTree(child._go, map, pairs);
                cg._activeSelf = child._go._activeSelf;
                cg.transform._parent = go.transform;
                go.transform._children.Add(cg.transform);
            }
            return go;
        }

        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).enabled = sb.enabled;
            if (src is Transform st)
            {
                var dt = (Transform)dst;
                dt.localPosition = st.localPosition;
                dt.localScale = st.localScale;
                dt.localEulerAngles = st.localEulerAngles;
            }
            bool engineType = src.GetType().Assembly == typeof(Cloner).Assembly;
            for (Type t = src.GetType(); t != typeof(Transform) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !engineType) continue;
                    if (!engineType && !JsonUtility.IsSerializedField(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                }
            }
        }

        // References inside the copied hierarchy are remapped; arrays, lists and [Serializable] data are copied.
        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 10) return v;
            // UnityEvent fields get new, empty events, so no listeners carry over, whereas Unity's
            // Instantiate copies an event's persistent listeners.
            if (v is Events.UnityEventBase) return Activator.CreateInstance(t);
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if (t.IsValueType || !JsonUtility.IsSerializableType(t, false)) return v;
            object copy = MemberwiseCopy(v);
            foreach (FieldInfo f in JsonUtility.SerializedFields(t)) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }

        static readonly MethodInfo _memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object MemberwiseCopy(object v) { return _memberwise.Invoke(v, null); }
    }
}
