using System;
using System.Reflection;

namespace BakinPlayerWrapper
{
    internal static partial class SharpZalvabexCompat
    {
        /// <summary>
        /// The assembly of that simple name already in the AppDomain, or null.
        /// </summary>
        public static Assembly FindLoadedAssembly(string simpleName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (String.Equals(ShortName(assembly), simpleName, StringComparison.OrdinalIgnoreCase))
                    return assembly;
            }
            return null;
        }

        /// <summary>
        /// The preferred full names first, then any type of that simple name in a graphics
        /// namespace; null when the graphics assembly or the type is missing.
        /// </summary>
        private static Type GetGraphicsType(string simpleName, string[] preferredNames)
        {
            Assembly assembly = GetSharpZalvabexAssembly();
            if (assembly == null)
                return null;

            foreach (string name in preferredNames)
            {
                Type type = assembly.GetType(name, false);
                if (type != null)
                    return type;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }
            foreach (Type type in types)
            {
                if (IsGraphicsType(type, simpleName))
                    return type;
            }
            HookLogger.Log("SharpZalvabexCompat: " + simpleName + " type not found");
            return null;
        }
    }
}
