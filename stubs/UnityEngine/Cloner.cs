// Stand-in for the Unity engine's Instantiate: copies a hierarchy with its components and their
// serialized data. Engine components keep all their state; other components keep their public and
// [SerializeField] fields. References into the copied hierarchy point at the copies, [Serializable]
// plain classes and lists are copied, other references are shared, and the rest keeps its default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
                throw new NotSupportedException("Instantiate copies game objects and components only.");

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            GameObject clone = CloneObject(source, map, pairs);
            clone.name = source.name + "(Clone)";
            foreach ((Component from, Component to) in pairs)
                CopyFields(from, to, to.GetType(), map);

            clone.transform.Link(parent);
            if (worldSpace)
            {
                clone.transform.position = source.transform.position;
                clone.transform.rotation = source.transform.rotation;
            }
            if (position.HasValue)
                clone.transform.SetPositionAndRotation(position.Value, rotation.Value);
            Engine.AwakeHierarchy(clone);
            return original is Component ? (Object)map[original] : clone;
        }

        private static GameObject CloneObject(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_activeSelf = source.activeSelf;
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            map[source.transform] = go.transform;
            pairs.Add((source.transform, go.transform));
            foreach (Component c in source.m_components)
            {
                if (c is Transform)
                    continue;
                Component copy = go.CreateComponent(c.GetType());
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in source.transform.m_children)
                CloneObject(child.gameObject, map, pairs).transform.Link(go.transform);
            return go;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Readonly fields pass this test and are copied here, while Unity serializes
                    // no readonly field, so in Unity a copy keeps the field's initial value.
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || (!engine && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null))
                        continue;
                    if (TryCopy(field.GetValue(from), map, out object value))
                        field.SetValue(to, value);
                }
            }
        }

        private static bool TryCopy(object value, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            // A null reference stays null in the copy; Unity instead fills a null field of a
            // [Serializable] plain class type with a new instance.
            if (value == null || value is string || value.GetType().IsValueType)
                return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out object mapped))
                    copy = mapped;
                return true;
            }
            if (value is Delegate)
                return false;
            if (map.TryGetValue(value, out copy))
                return true;
            Type type = value.GetType();
            if (value is Array array)
            {
                var result = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    result.SetValue(TryCopy(array.GetValue(i), map, out object item) ? item : null, i);
                copy = result;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var result = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value)
                    result.Add(TryCopy(element, map, out object item) ? item : null);
                copy = result;
                return true;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(object).Assembly)
                return false;
            copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            // Recording the copy before its fields are filled lets cycles end, and makes every
            // reference to one plain object share one copy; Unity serializes such objects by value
            // unless the field has [SerializeReference], so there each reference gets its own
            // copy.
            map[value] = copy;
            CopyFields(value, copy, type, map);
            return true;
        }
    }
}
