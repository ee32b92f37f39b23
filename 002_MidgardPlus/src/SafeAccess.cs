using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MidgardPlus
{
    /// <summary>
    /// Reaches the game's private members by name without ever throwing: a member that is missing or
    /// of another shape gives null, and the caller tests for that.
    /// </summary>
    public static class SafeAccess
    {
        /// <summary>A reference to an instance field, or null when there is no such field of that type.</summary>
        public static AccessTools.FieldRef<TObj, TField> FieldRef<TObj, TField>(string field)
        {
            try
            {
                FieldInfo info = AccessTools.Field(typeof(TObj), field);
                if (info == null || info.IsStatic || !typeof(TField).IsAssignableFrom(info.FieldType) && info.FieldType != typeof(TField))
                {
                    return null;
                }
                return AccessTools.FieldRefAccess<TObj, TField>(info);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A delegate calling a method by name, or null. An instance method is bound open: the delegate's first
        /// parameter is the instance. With no argument types given, the method is matched by the delegate's own
        /// parameters.
        /// </summary>
        public static TDelegate Call<TDelegate>(Type type, string method, params Type[] args) where TDelegate : Delegate
        {
            try
            {
                MethodInfo invoke = typeof(TDelegate).GetMethod("Invoke");
                Type[] wanted = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
                MethodInfo found = null;
                if (args != null && args.Length > 0)
                {
                    found = AccessTools.Method(type, method, args);
                }
                else
                {
                    foreach (MethodInfo m in AllMethods(type))
                    {
                        if (m.Name != method) continue;
                        Type[] own = m.GetParameters().Select(p => p.ParameterType).ToArray();
                        Type[] expect = m.IsStatic ? wanted : wanted.Skip(1).ToArray();
                        if (own.SequenceEqual(expect))
                        {
                            found = m;
                            break;
                        }
                    }
                }
                if (found == null)
                {
                    return null;
                }
                return (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), found, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static System.Collections.Generic.IEnumerable<MethodInfo> AllMethods(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return m;
                }
            }
        }
    }
}
