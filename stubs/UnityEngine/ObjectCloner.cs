// Part of the UnityEngine stand-in (Unity engine, not available here): what Instantiate copies. A GameObject's
// hierarchy and components are rebuilt; script fields Unity would serialize (public or [SerializeField], not
// [NonSerialized]) are copied, engine stand-ins copy all fields; references into the copied hierarchy point to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static Object CloneHierarchy(GameObject original, Component wanted)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<GameObject> made = new List<GameObject>();
            GameObject copy = Build(original, map, made);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, c.GetType(), map);
            copy.name = original.name + "(Clone)";
            copy.transform.localPosition = original.transform.position;
            copy.transform.localRotation = original.transform.rotation;
            FrameLoop.gameObjects.AddRange(made);
            foreach (GameObject go in made)
                foreach (Component c in go.components) FrameLoop.Register(c);
            if (copy.activeInHierarchy) copy.Activate(true);
            return wanted == null ? copy : map[wanted];
        }

        static GameObject Build(GameObject original, Dictionary<Object, Object> map, List<GameObject> made)
        {
            GameObject go = new GameObject(original.name, false);
            made.Add(go);
            map[original] = go;
            map[original.transform] = go.transform;
            go.tag = original.tag;
            go.layer = original.layer;
            go.isStatic = original.isStatic;
            go.SetActiveSilently(original.activeSelf);
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (!c || c is Transform) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                if (c is Behaviour b) ((Behaviour)cc).enabled = b.enabled;
                map[c] = cc;
            }
            foreach (Transform child in original.transform.children)
            {
                Transform ct = Build(child.gameObject, map, made).transform;
                ct.parentInternal = go.transform;
                go.transform.children.Add(ct);
            }
            return go;
        }

        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !engine) continue;
                    if (!engine && !((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, engine, depth));
                }
            }
        }

        static bool Serializable(Type type)
        {
            // Unlike Unity, which does not serialize an array or list whose elements are
            // themselves arrays or lists, this check accepts such nesting, so fields of those
            // types are copied by Instantiate here.
            if (type.IsArray) return type.GetArrayRank() == 1 && Serializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            // Any non-generic struct passes here, while Unity serializes a custom struct only when
            // it carries the Serializable attribute, so plain structs in public fields are copied
            // where Unity would leave them at their defaults.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsValueType && !type.IsGenericType
                || type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type) && !type.IsGenericType;
        }

        static object Copy(object value, Dictionary<Object, Object> map, bool engine, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map, engine, depth), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Copy(item, map, engine, depth));
                    return copy;
            }
            Type type = value.GetType();
            if (engine || type.IsValueType || type == typeof(string) || depth >= 7 || !Serializable(type)) return value;
            object plain = RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, plain, type, map, depth + 1);
            return plain;
        }
    }
}
