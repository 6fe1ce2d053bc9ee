/*
 * Harmony prefixes that pass text through Taltevia.instance.trs(…, 2000) before the game's
 * graphics code draws or measures it. One further group only logs which system fonts are created.
 * Byte-array text is decoded as UTF-8, translated and re-encoded. String text is replaced through
 * its ref parameter. The SpriteBatch, common-assembly and font-factory groups log each failed
 * target and carry on with the rest. TranslateHook.initHook hands off to BakinHook.initHook, which
 * decides which groups are installed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Yukar.Engine;

namespace BakinPlayerWrapper
{
	class TranslateHook
	{
		public static bool enableTranslate = false;
		public static void setTranslate(bool on) { enableTranslate = on; }
		public static void initHook()
		{
			BakinHook.initHook();
		}
	}

	[HarmonyPatch]
	class EncodingHook
	{
		public static void patch()
		{
			var self = MethodInfo.GetCurrentMethod().DeclaringType;
			var fn =
				typeof(System.Text.Encoding).GetMethod("GetBytes", BakinClass.allFlag, null, new Type[] { typeof(string) }, null);
			// The single-string GetBytes overload is patched with the GetBytes prefix below, found
			// by name.
			BakinHook.harmony.Patch(fn, new HarmonyMethod(AccessTools.Method(self, "GetBytes")));
		}
		/// <summary>
		/// Only strings longer than one character are translated, and only when the calling method
		/// has one of the listed names. The string is swapped before the original encodes it, so
		/// the caller receives translated bytes. Returning true always lets the original run.
		/// </summary>
		static bool GetBytes(object __instance, ref string s)
		{
			if (s.Length > 1)
			{
				// The method name two frames up is read as the caller of GetBytes. File
				// information is not needed, so it is not collected.
				var tos = (new System.Diagnostics.StackFrame(2, false)).GetMethod().Name;
				if (tos == "MeasureString" || tos == "DrawString" || tos == "DrawStringSoloColor" || tos == "draw")
				{//根据调用函数名确定窗体函数
					s = Taltevia.instance.trs(s, 2000);
				}
			}
			return true;
		}
		static List<string> hookedMethod = new List<string>();

	}

	[HarmonyPatch]
	class SharpZalvabexGfxSpriteBatchHook
	{
		/// <summary>
		/// This holds the signature of each drawText overload that was patched successfully.
		/// </summary>
		static List<string> hookedMethod = new List<string>();
		public static void patch()
		{
			var self = MethodInfo.GetCurrentMethod().DeclaringType;
			var sbType = SharpZalvabexCompat.GetSpriteBatchType();
			if (sbType == null)
			{
				HookLogger.Log("SharpZalvabexGfxSpriteBatchHook: SpriteBatch type not found");
				return;
			}

			var prefix = AccessTools.Method(self, "drawTextPrefix");
			if (prefix == null)
			{
				HookLogger.Log("SharpZalvabexGfxSpriteBatchHook: prefix method drawTextPrefix not found");
				return;
			}

			// Only drawText overloads that take both a byte[] and a Font-compatible parameter are
			// targeted.
			var drawTextMethods = SharpZalvabexCompat.FindMethods(
                sbType,
                "drawText",
                m =>
                {
                    var ps = m.GetParameters();
                    return ps.Any(p => p.ParameterType == typeof(byte[]))
                        && ps.Any(p => SharpZalvabexCompat.IsCompatibleFontType(p.ParameterType));
                }).ToList();

			if (drawTextMethods.Count == 0)
			{
				HookLogger.Log("SharpZalvabexGfxSpriteBatchHook: drawText target not found");
				return;
			}

			foreach (var method in drawTextMethods)
			{
				try
				{
					BakinHook.harmony.Patch(method, new HarmonyMethod(prefix));
					hookedMethod.Add(method.ToString());
					HookLogger.Log(String.Format("SharpZalvabexGfxSpriteBatchHook: patched {0}", method));
				}
				catch (Exception ex)
				{
					HookLogger.Log(String.Format("SharpZalvabexGfxSpriteBatchHook: failed to patch {0} - {1}", method, ex.Message));
				}
			}
		}

		/// <summary>
		/// Harmony binds this ref parameter by name, so the target's byte array must be named text.
		/// A null or empty array passes through untouched. Unlike the string prefix, one-character
		/// text is translated too. The byte count can change: "Hi" is 2 bytes, and if trs returns
		/// "Hallo" the new array holds 5.
		/// </summary>
		static bool drawTextPrefix(ref byte[] text)
		{
			if (text == null || text.Length == 0)
				return true;
			string raw = System.Text.Encoding.UTF8.GetString(text);
			string translated = Taltevia.instance.trs(raw, 2000);
			text = System.Text.Encoding.UTF8.GetBytes(translated);
			HookLogger.Log(String.Format("SpriteBatch.drawText translated textLen={0}", text.Length));
			return true;
		}
	}



	/// <summary>
	/// Allow common.dll’s SharpZalvabexGfx.SpriteBatch.drawText + SharpZalvabexGfx.Font.measureString
	/// to be translated in-place (string variants).
	/// </summary>
	[HarmonyPatch]
	class CommonSharpZalvabexGfxTextHook
	{
		public static void patch()
		{
			var self = MethodInfo.GetCurrentMethod().DeclaringType;
			Assembly commonAssembly;
			try
			{
				// The assembly is loaded by simple name. If that fails, only this group is
				// skipped.
				commonAssembly = Assembly.Load("common");
			}
			catch (Exception ex)
			{
				HookLogger.Log("CommonSharpZalvabexGfxTextHook: failed to load common - " + ex.Message);
				return;
			}

			var textPrefixMethod = AccessTools.Method(self, "textPrefix");
			var sbType = commonAssembly.GetType("SharpZalvabexGfx.SpriteBatch", false);
			var fontType = commonAssembly.GetType("SharpZalvabexGfx.Font", false);
			if (sbType == null || fontType == null)
			{
				HookLogger.Log("CommonSharpZalvabexGfxTextHook: SharpZalvabexGfx types not in common, skipping");
				return;
			}

			// This gathers every drawText and measureString overload with a string parameter named
			// text, matching the name the prefix binds to. All of them get the same prefix.
			var methods = new List<MethodInfo>();
			foreach (var mi in SharpZalvabexCompat.FindMethods(sbType, "drawText", m =>
			{
				var ps = m.GetParameters();
				return ps.Any(p => p.Name == "text" && p.ParameterType == typeof(string));
			}))
				methods.Add(mi);
			foreach (var mi in SharpZalvabexCompat.FindMethods(fontType, "measureString", m =>
			{
				var ps = m.GetParameters();
				return ps.Any(p => p.Name == "text" && p.ParameterType == typeof(string));
			}))
				methods.Add(mi);

			if (methods.Count == 0)
			{
				HookLogger.Log("CommonSharpZalvabexGfxTextHook: no string text overloads found");
				return;
			}

			foreach (var method in methods)
			{
				try
				{
					BakinHook.harmony.Patch(method, new HarmonyMethod(textPrefixMethod));
					HookLogger.Log(String.Format("CommonSharpZalvabexGfxTextHook: patched {0}.{1}", method.DeclaringType.FullName, method));
				}
				catch (Exception ex)
				{
					HookLogger.Log(String.Format("CommonSharpZalvabexGfxTextHook: failed to patch {0} - {1}", method, ex.Message));
				}
			}
		}

		/// <summary>
		/// Null, empty and single-character strings are left as they are. Anything longer is
		/// replaced in place.
		/// </summary>
		static bool textPrefix(ref string text)
		{
			if (!String.IsNullOrEmpty(text) && text.Length > 1)
				text = Taltevia.instance.trs(text, 2000);
			return true;
		}
	}

	/// <summary>
	/// Translation prefix for SharpZalvabexGfx.Font.measureString(byte[]).
	/// </summary>
	[HarmonyPatch]
	class SharpZalvabexGfxFontHook
	{
		static bool measureString(object __instance, ref byte[] text)
		{
			// The bytes are decoded as UTF-8, translated and re-encoded, and the caller's array is
			// replaced through ref.
			text = System.Text.Encoding.UTF8.GetBytes(Taltevia.instance.trs(System.Text.Encoding.UTF8.GetString(text), 2000));
			return true;
		}

		public static void patch()
		{
			var fontType = SharpZalvabexCompat.GetFontType();
			if (fontType == null)
				return;
			fontType.GetMethod("measureString", BakinClass.allFlag, null, new Type[] { typeof(byte[]) }, null);
		}
	}

	/// <summary>
	/// 捕获游戏实际创建的字体 (face, height)，用于诊断间距差异问题.
	/// </summary>
	[HarmonyPatch]
	class SharpZalvabexGfxFontFactoryHook
	{
		/// <summary>
		/// Set before any lookup, so a second call patches nothing even if the first found no Font
		/// type.
		/// </summary>
		private static bool hasPatched;
		public static void patch()
		{
			if (hasPatched)
				return;
			hasPatched = true;
			var self = MethodInfo.GetCurrentMethod().DeclaringType;
			var fontType = SharpZalvabexCompat.GetFontType();
			if (fontType == null)
			{
				HookLogger.Log("SharpZalvabexGfxFontFactoryHook: compatible Font type not found");
				return;
			}

			var normalPrefix = AccessTools.Method(self, "newSystemFontPrefix");
			var gdiPrefix = AccessTools.Method(self, "newSystemFontGdiPrefix");
			// Only static overloads beginning with (byte[], uint) qualify, because the prefixes
			// bind faceName and height by position and name from those leading arguments.
			var normalMethods = SharpZalvabexCompat.FindMethods(
				fontType,
				"newSystemFont",
				mi =>
				{
					return mi.IsStatic && SharpZalvabexCompat.HasLeadingParameters(mi, typeof(byte[]), typeof(uint));
				}).ToList();

			if (normalMethods.Count == 0)
			{
				HookLogger.Log("SharpZalvabexGfxFontFactoryHook: no compatible newSystemFont overloads found");
			}
			else
			{
				foreach (var mi in normalMethods)
					PatchWithLogging(mi, normalPrefix, mi.ToString());
			}

			var gdiMethods = SharpZalvabexCompat.FindMethods(
				fontType,
				"newSystemFontGdi",
				mi =>
				{
					return mi.IsStatic && SharpZalvabexCompat.HasLeadingParameters(mi, typeof(byte[]), typeof(uint));
				}).ToList();

			if (gdiMethods.Count == 0)
			{
				HookLogger.Log("SharpZalvabexGfxFontFactoryHook: no compatible newSystemFontGdi overloads found");
				return;
			}

			foreach (var mi in gdiMethods)
				PatchWithLogging(mi, gdiPrefix, mi.ToString());
		}

		/// <summary>
		/// A null prefix (method name not found) skips the patch. A patch exception is logged and
		/// swallowed so the other overloads still get patched.
		/// </summary>
		private static void PatchWithLogging(MethodInfo target, MethodInfo prefix, string label)
		{
			if (prefix == null)
			{
				HookLogger.Log("SharpZalvabexGfxFontFactoryHook: prefix for " + label + " is null; skipping");
				return;
			}
			try
			{
				BakinHook.harmony.Patch(target, new HarmonyMethod(prefix));
				HookLogger.Log("SharpZalvabexGfxFontFactoryHook: patched " + label);
			}
			catch (Exception ex)
			{
				HookLogger.Log("SharpZalvabexGfxFontFactoryHook: failed to patch " + label + " - " + ex.Message);
			}
		}

		/// <summary>
		/// A void prefix cannot skip the original. This one only logs the requested face and
		/// height.
		/// </summary>
		static void newSystemFontPrefix(byte[] faceName, uint height)
		{
			string fn = SafeDecode(faceName);
			HookLogger.Log(String.Format("SharpZalvabexCompat.Font.newSystemFont font='{0}', height={1}", fn, height));
		}

		static void newSystemFontGdiPrefix(byte[] faceName, uint height)
		{
			string fn = SafeDecode(faceName);
			HookLogger.Log(String.Format("SharpZalvabexCompat.Font.newSystemFontGdi font='{0}', height={1}", fn, height));
		}

		/// <summary>
		/// Face names are decoded as UTF-16LE and trailing NUL characters are trimmed. For example,
		/// the bytes 'A',0,'r',0,0,0 give "Ar\0", which becomes "Ar".
		/// </summary>
		static string SafeDecode(byte[] bytes)
		{
			if (bytes == null) return "<null>";
			try
			{
				return System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0');
			}
			catch { return "<decode error>"; }
		}
	}

	[HarmonyPatch]
	class GraphicsHook
	{
		public static void patch()
		{
			var self = MethodInfo.GetCurrentMethod().DeclaringType;
			// SharpZalvabexCore is searched first, then bakinengine. Assembly.Load throws if the
			// assembly it asks for is absent.
			var assembly = Assembly.Load("SharpZalvabexCore");
			// 尝试找到Graphics类
			Type graphicsType = assembly.GetType("Yukar.Engine.Graphics");
			if (graphicsType == null)
				graphicsType = Assembly.Load("bakinengine").GetType("Yukar.Engine.Graphics");
			var measureString =
				graphicsType.GetMethod("MeasureString", BakinClass.allFlag, null, new Type[] { typeof(int), typeof(string) }, null);
		}
	}
	[HarmonyPatch]
	class MessageWindowHook
	{
		public static void patch()
		{
			var self = MethodInfo.GetCurrentMethod().DeclaringType;
			var assembly = Assembly.Load("SharpZalvabexCore");
			Type msgWinType = assembly.GetType("Yukar.Engine.MessageWindow");
			if (msgWinType == null)
				msgWinType = Assembly.Load("bakinengine").GetType("Yukar.Engine.MessageWindow");
			// If MessageWindow is in neither assembly, nothing is patched.
			if (msgWinType == null) return;

			// PushMessage hook - message windows use this
			var fn = msgWinType.GetMethod("PushMessage", BakinClass.allFlag);
			BakinHook.harmony.Patch(fn, new HarmonyMethod(AccessTools.Method(self, "PushMessage")));

			// SplitStringInnerWidth hook - used during text layout before DrawString
			// This catches word-wrapping text and applies translation before measurement
			var splitFn = msgWinType.GetMethod("SplitStringInnerWidth", BakinClass.allFlag);
			if (splitFn != null)
				BakinHook.harmony.Patch(splitFn, new HarmonyMethod(AccessTools.Method(self, "SplitStringInnerWidth")));
		}
		/// <summary>
		/// Harmony binds these parameters by name to the target's str, winAlign and winType. Only
		/// str is changed, before the message is queued.
		/// </summary>
		static bool PushMessage(object __instance, ref string str, ref int winAlign, ref System.Enum winType)
		{
			str = Taltevia.instance.trs(str, 2000);
			return true;
		}
		/// <summary>
		/// The text is translated before wrapping, so line breaks are worked out against the
		/// translated string's width.
		/// </summary>
		static bool SplitStringInnerWidth(ref string text, ref int width, ref TextDrawer textDrawer)
		{
			text = Taltevia.instance.trs(text, 2000);
			return true;
		}
	}
}
