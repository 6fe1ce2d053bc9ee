using System;
using System.Reflection;

namespace TalteVia.MonoSetup.Example
{
    /// <summary>
    /// Does the native host's part: finds the static int M(string) entry by name, as
    /// ExecuteInDefaultAppDomain does, calls it and reports the status it returned.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            MethodInfo run = typeof(Check).GetMethod("Run", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
            int status = (int)run.Invoke(null, new object[] { args.Length > 0 ? args[0] : "" });
            Console.WriteLine("status=" + status);
            return status;
        }
    }
}
