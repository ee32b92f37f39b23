// Stand-in for the Unity engine's copy of a script (Object.Instantiate): the copy is a new instance of the script's
// class, so its fields start as a new one's do, given the original's serialized fields: the public ones and the
// [SerializeField] ones that are not static, readonly or [NonSerialized], of a type the engine serializes (numbers,
// enums, strings, the engine's own values and objects, [Serializable] classes and structs, and arrays and lists of
// these). Arrays, lists and [Serializable] objects are copied, not shared; objects stay the same (a copied
// hierarchy maps its own). The engine's own state of a script (its name, whether it is enabled) comes along; its
// running state (awake, started, coroutines, invokes) does not. The engine's own components are copied whole.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Serialization
    {
        private const int Deepest = 7;
        private static readonly Assembly Engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> SerializedOf = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, FieldInfo[]> EngineStateOf = new Dictionary<Type, FieldInfo[]>();
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A class of a game or a mod (not one of the engine's own).</summary>
        internal static bool IsScript(Type type) => type.Assembly != Engine;

        /// <summary>A new instance of the script's class holding the original's serialized fields and the engine's own state.</summary>
        internal static Object CopyScript(Object original)
        {
            Type type = original.GetType();
            Object copy;
            try { copy = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return null; }
            foreach (FieldInfo f in EngineState(type)) f.SetValue(copy, f.GetValue(original));
            foreach (FieldInfo f in Serialized(type))
            {
                object value = f.GetValue(original);
                if (Serializable(f.FieldType == typeof(object) && value != null ? value.GetType() : f.FieldType)) f.SetValue(copy, Copy(value, 0));
            }
            return copy;
        }

        /// <summary>The engine's fields of the script's base classes that a copy keeps (not its id nor a behaviour's running state).</summary>
        private static FieldInfo[] EngineState(Type type)
        {
            lock (EngineStateOf)
            {
                if (EngineStateOf.TryGetValue(type, out FieldInfo[] fields)) return fields;
                List<FieldInfo> found = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    if (t.Assembly == Engine && t != typeof(MonoBehaviour))
                        found.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .Where(f => !f.IsInitOnly && !(t == typeof(Object) && f.Name == "id")));
                return EngineStateOf[type] = found.ToArray();
            }
        }

        /// <summary>The public and [SerializeField] fields of the game's or mod's classes, neither readonly nor [NonSerialized].</summary>
        private static FieldInfo[] Serialized(Type type)
        {
            lock (SerializedOf)
            {
                if (SerializedOf.TryGetValue(type, out FieldInfo[] fields)) return fields;
                List<FieldInfo> found = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && IsScript(t); t = t.BaseType)
                    found.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))));
                return SerializedOf[type] = found.ToArray();
            }
        }

        private static bool Serializable(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 && SerializableElement(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return SerializableElement(type.GetGenericArguments()[0]);
            return SerializableElement(type);
        }

        private static bool SerializableElement(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract || type.IsGenericType || type.IsArray || type == typeof(object)) return false;
            return type.Assembly == Engine || type.IsSerializable;
        }

        private static object Copy(object value, int depth)
        {
            if (value == null || value is Object || value is string) return value;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.Assembly == Engine) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(Copy(item, depth + 1));
                return copy;
            }
            if (depth >= Deepest) return null;
            object made;
            // A class the engine could not make new (no constructor without arguments) is copied field by field.
            try { made = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { made = MemberwiseCloneMethod.Invoke(value, null); }
            foreach (FieldInfo f in Serialized(type))
            {
                object field = f.GetValue(value);
                if (Serializable(f.FieldType == typeof(object) && field != null ? field.GetType() : f.FieldType)) f.SetValue(made, Copy(field, depth + 1));
            }
            return made;
        }
    }
}
