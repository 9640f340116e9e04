// Stands in for the Unity engine's Object.Instantiate: clones a hierarchy with its components and remaps inner references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var pairs = new List<(Component, Component)>();
            var gos = new List<GameObject>();
            var root = Build(source, null, map, pairs, gos);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            root.name = source.name + "(Clone)";
            root.transform.localPosition = position ?? source.transform.position;
            root.transform.localRotation = rotation ?? source.transform.rotation;
            GameObject.Live.AddRange(gos);
            foreach (var g in gos)
                if (g.activeInHierarchy)
                    foreach (var c in g.Components.ToArray()) Lifecycle.Activate(c);
            return (Object)map[original];
        }

        static GameObject Build(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs, List<GameObject> gos)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag };
            go._activeSelf = src.activeSelf;
            gos.Add(go);
            map[src] = go;
            map[src.transform] = go.transform;
            var t = go.transform;
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            t.SetParentRaw(parent);
            foreach (var c in src.Components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                if (c is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.Children) Build(child.gameObject, t, map, pairs, gos);
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field of each class up the chain is copied, private ones included,
            // unless it is marked [NonSerialized] or holds a delegate; Unity's Instantiate carries
            // over only serialized fields (public or [SerializeField]).
            for (var type = from.GetType(); type != null && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(Fields))
                    if (!f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(to, Copy(f.GetValue(from), map));
        }

        static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (map.TryGetValue(value, out var done)) return done;
            if (value is Array a)
            {
                var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                map[value] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (var item in (IList)value) list.Add(Copy(item, map));
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly)
            {
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            // Reference objects that are not engine objects, arrays, List<T> or [Serializable]
            // types outside the core library are shared with the original; Unity's clone only
            // copies serialized state, so it would not share them.
            return value;
        }
    }
}
