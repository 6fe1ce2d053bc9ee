/*
 * Reflection helpers that find the graphics library's assembly, types and methods without
 * compile-time references. GetFontType and GetSpriteBatchType pass a simple name and a list of
 * preferred full names to GetGraphicsType. IsGraphicsType accepts any type with the right simple
 * name whose namespace contains ZalvabexGfx. FindMethods and HasLeadingParameters let the hook
 * classes choose overloads by name and parameter shape.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BakinPlayerWrapper
{
    internal static partial class SharpZalvabexCompat
    {
        /// <summary>
        /// The plain and XX-prefixed full names are passed to GetGraphicsType together with the
        /// simple name "Font".
        /// </summary>
        private static readonly string[] PreferredFontTypeNames = new[]
        {
            "SharpZalvabexGfx.Font",
            "XXSharpZalvabexGfx.Font"
        };

        private static readonly string[] PreferredSpriteBatchTypeNames = new[]
        {
            "SharpZalvabexGfx.SpriteBatch",
            "XXSharpZalvabexGfx.SpriteBatch"
        };

        /// <summary>
        /// Returns the part of FullName before the first comma, e.g. "SharpZalvabexCore, Version=...,
        /// Culture=neutral" gives "SharpZalvabexCore"; a name with no comma is returned whole.
        /// </summary>
        public static string ShortName(Assembly assembly)
        {
            string fullName = assembly.FullName ?? "";
            int comma = fullName.IndexOf(',');
            return comma < 0 ? fullName : fullName.Substring(0, comma);
        }

        public static Assembly GetSharpZalvabexAssembly()
        {
            // An assembly that is already loaded is preferred, so the instance the game uses is
            // returned. A failed Assembly.Load is logged and gives null, so callers must handle
            // null.
            Assembly loaded = FindLoadedAssembly("SharpZalvabexCore");
            if (loaded != null)
                return loaded;

            try
            {
                return Assembly.Load("SharpZalvabexCore");
            }
            catch (Exception ex)
            {
                HookLogger.Log("SharpZalvabexCompat: failed to load SharpZalvabexCore - " + ex.Message);
                return null;
            }
        }

        public static Type GetFontType()
        {
            return GetGraphicsType("Font", PreferredFontTypeNames);
        }

        public static Type GetSpriteBatchType()
        {
            return GetGraphicsType("SpriteBatch", PreferredSpriteBatchTypeNames);
        }

        public static bool IsCompatibleFontType(Type type)
        {
            return IsGraphicsType(type, "Font");
        }

        /// <summary>
        /// This is a lazy iterator, so a null type gives an empty sequence. Name matching is
        /// ordinal and case-sensitive. A null predicate accepts every overload with that name.
        /// </summary>
        public static IEnumerable<MethodInfo> FindMethods(Type type, string methodName, Func<MethodInfo, bool> predicate = null)
        {
            if (type == null)
                yield break;

            foreach (var method in type.GetMethods(BakinClass.allFlag))
            {
                if (!String.Equals(method.Name, methodName, StringComparison.Ordinal))
                    continue;

                if (predicate == null || predicate(method))
                    yield return method;
            }
        }

        /// <summary>
        /// Only the leading parameters are compared, by exact type equality. Extra parameters are
        /// ignored. For example, (byte[], uint, bool) matches typeof(byte[]), typeof(uint), but
        /// (byte[]) does not because it is shorter. If no types are given, any non-null method
        /// matches.
        /// </summary>
        public static bool HasLeadingParameters(MethodInfo method, params Type[] parameterTypes)
        {
            if (method == null)
                return false;

            var parameters = method.GetParameters();
            if (parameters.Length < parameterTypes.Length)
                return false;

            for (int i = 0; i < parameterTypes.Length; i++)
            {
                if (parameters[i].ParameterType != parameterTypes[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Matches by simple name plus a namespace containing "ZalvabexGfx" in any case, so renamed or
        /// prefixed graphics namespaces still qualify.
        /// </summary>
        private static bool IsGraphicsType(Type type, string simpleName)
        {
            if (type == null)
                return false;

            if (!String.Equals(type.Name, simpleName, StringComparison.Ordinal))
                return false;

            // Types in the global namespace get an empty string here, which never contains the
            // marker.
            string namespaceName = type.Namespace ?? String.Empty;
            return namespaceName.IndexOf("ZalvabexGfx", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
