// Stand-in for the engine's Instantiate: copies objects and hierarchies the way the engine's serialiser does.
#pragma warning disable SYSLIB0050 // the serialiser flags are what the engine reads
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is GameObject g ? g : (original as Component)?.gameObject;
            if (src == null)
            {
                Object copy = (Object)New(original.GetType());
                if (copy.m_instanceId == 0) copy.Register();
                var none = new Dictionary<Object, Object>();
                CopyFields(original, copy, none, 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            // 1. Build the copy's hierarchy, inactive at its root so that nothing wakes while it is filled in.
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject root = Build(src, map, pairs);
            bool active = src.m_activeSelf;
            root.m_activeSelf = false;
            // 2. Copy every component's serialised fields, remapping references into the copied hierarchy.
            foreach (var (from, to) in pairs) CopyFields(from, to, map, 0);
            root.name = src.name + "(Clone)";
            // 3. Place it, then let it wake as the engine does.
            Transform t = root.m_transform;
            if (parent != null)
            {
                if (worldStays) { t.m_localPosition = src.m_transform.position; t.m_localRotation = src.m_transform.rotation; t.m_localScale = src.m_transform.lossyScale; }
                t.SetParent(parent, worldStays);
            }
            else if (position == null) { t.m_localPosition = src.m_transform.position; t.m_localRotation = src.m_transform.rotation; }
            if (position != null) { t.position = position.Value; t.rotation = rotation; }
            root.SetActive(active);
            return map[original];
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (c.m_destroyed) continue;
                Component copy = c is Transform ? go.m_transform : (Component)Activator.CreateInstance(c.GetType(), true);
                if (!(c is Transform)) { copy.m_gameObject = go; go.m_components.Add(copy); }
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                GameObject cc = Build(child.m_gameObject, map, pairs);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            return go;
        }

        static object New(Type t)
        {
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // Which fields the serialiser keeps: everything of the engine's own types (but [NonSerialized] bookkeeping);
        // of script types the public and [SerializeField] fields whose type the serialiser can hold.
        static FieldInfo[] SerializedFields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (t.Assembly != Engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || !CanSerialize(f.FieldType))) continue;
                    list.Add(f);
                }
            return s_fields[type] = list.ToArray();
        }

        static bool CanSerialize(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // The recursion lets arrays of arrays and lists of lists through. The engine's
            // serialiser keeps no nested containers, so such fields are copied here but not by the
            // engine.
            if (t.IsArray) return t.GetArrayRank() == 1 && CanSerialize(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return CanSerialize(t.GetGenericArguments()[0]);
            if (t.Assembly == Engine) return true;
            return !t.IsAbstract && !t.IsInterface && (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly;
        }

        // A struct without references anywhere inside is copied as it is.
        static bool IsPlain(Type t)
        {
            if (s_plain.TryGetValue(t, out bool plain)) return plain;
            s_plain[t] = true;
            plain = t.IsPrimitive || t.IsEnum || (t.IsValueType && t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => IsPlain(f.FieldType)));
            return s_plain[t] = plain;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
                f.SetValue(to, CloneValue(f.GetValue(from), map, depth));
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null value stays null here. The engine's serialiser gives a copied script's null
            // string, array, list or serialisable-class field an empty or newly built value
            // instead.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 10) return v;
            if (v is Array a)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) list.Add(CloneValue(e, map, depth + 1));
                return list;
            }
            if (t.IsValueType)
            {
                if (IsPlain(t)) return v;
                object box = v; // a fresh box: filled in place
                CopyFields(v, box, map, depth + 1);
                return box;
            }
            // The engine's own native state held in collections is copied too (scripts' dictionaries are not serialised).
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(t, v);
            if (!CanSerialize(t) || t.Assembly == typeof(object).Assembly) return v;
            object inst = New(t);
            CopyFields(v, inst, map, depth + 1);
            return inst;
        }
    }
}
