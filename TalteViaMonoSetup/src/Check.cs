/*
 * Checks a Mono installation through exit codes: 1 without Mono, 2 if LINQ sums wrong, 3 if a
 * listed DLL is missing from the runtime directory, 4 on any exception, and 0 after printing the
 * CLR version and bitness.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TalteVia.MonoSetup {
	public static class Check {
		public static int Run(string unused) {
			try {
				if (Type.GetType("Mono.Runtime") == null) return 1;
				if (Enumerable.Sum(Enumerable.Range(1, 10)) != 55) return 2;
				string runtime = RuntimeEnvironment.GetRuntimeDirectory();
				string[] assemblies = {
					"mscorlib", "System", "System.Core", "System.Xml",
					"System.Drawing", "System.Management", "System.Net.Http"
				};
				for (int i = 0; i < assemblies.Length; i++) {
					string name = assemblies[i];
					string token = name == "System.Net.Http"
						|| name == "System.Drawing"
						|| name == "System.Management"
						? "b03f5f7f11d50a3a" : "b77a5c561934e089";
					// Load throws if the strong name can't be resolved, which gives code 4 before
					// the file check runs.
					Assembly.Load(name + ", Version=4.0.0.0, Culture=neutral, PublicKeyToken=" + token);
					if (!File.Exists(Path.Combine(runtime, name + ".dll"))) return 3;
				}
				// Bits is 64 when IntPtr.Size is 8.
				Console.WriteLine("CLR=" + Environment.Version + " bits=" + (IntPtr.Size * 8));
				return 0;
			} catch (Exception ex) {
				Console.Error.WriteLine(ex);
				return 4;
			}
		}
	}
}
