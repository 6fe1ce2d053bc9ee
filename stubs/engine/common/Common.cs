// Stand-in for the game engine's common assembly (core): vector, catalog, game data reader, tools, text recorder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Yukar.Common.Rom;

namespace Microsoft.Xna.Framework
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}

namespace Yukar.Common
{
    /// <summary>
    /// The game's database: every rom item by guid, and the game settings.
    /// </summary>
    public class Catalog
    {
        public GameSettings gameSettings = new GameSettings();
        private List<RomItem> items = new List<RomItem>();
        private Dictionary<Guid, RomItem> byGuid = new Dictionary<Guid, RomItem>();

        public void addItem(RomItem item)
        {
            items.Add(item);
            byGuid[item.guId] = item;
        }

        public List<RomItem> getFullList()
        {
            return new List<RomItem>(items);
        }

        /// <summary>
        /// Null for a guid the catalog does not hold.
        /// </summary>
        public RomItem getItemFromGuid(Guid guid)
        {
            RomItem item;
            byGuid.TryGetValue(guid, out item);
            return item;
        }
    }

    /// <summary>
    /// Reads the game's data file: one record a line, fields split by tabs; blank lines and lines
    /// starting with '#' are skipped. Every text goes through ReadString, where "\n" stands for a
    /// line break; the other Read methods parse a field as a number, flag, guid ("-" is empty) or
    /// enum name.
    /// </summary>
    public class BinaryReaderWrapper : IDisposable
    {
        private readonly StreamReader reader;
        private string[] fields = new string[0];
        private int next;
        private int line;

        public BinaryReaderWrapper(Stream stream)
        {
            reader = new StreamReader(stream, Encoding.UTF8);
        }

        /// <summary>
        /// Moves to the next record and returns its kind (its first field), or null at the end.
        /// </summary>
        public string NextRecord()
        {
            string text;
            while ((text = reader.ReadLine()) != null)
            {
                line++;
                if (text.Trim().Length == 0 || text.StartsWith("#"))
                    continue;
                fields = text.Split('\t');
                next = 1;
                return fields[0].Trim();
            }
            return null;
        }

        public bool HasMore { get { return next < fields.Length; } }

        private string Field()
        {
            if (next >= fields.Length)
                throw new InvalidDataException("line " + line + ": field " + (next + 1) + " is missing");
            return fields[next++];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadString()
        {
            return Field().Replace("\\n", "\n");
        }

        public int ReadInt32()
        {
            return int.Parse(Field().Trim(), CultureInfo.InvariantCulture);
        }

        public double ReadDouble()
        {
            return double.Parse(Field().Trim(), CultureInfo.InvariantCulture);
        }

        public bool ReadBoolean()
        {
            string f = Field().Trim().ToLowerInvariant();
            return f == "1" || f == "true";
        }

        public Guid ReadGuid()
        {
            string f = Field().Trim();
            return f == "-" ? Guid.Empty : Guid.Parse(f);
        }

        public T ReadEnum<T>()
        {
            return (T)Enum.Parse(typeof(T), Field().Trim());
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    /// <summary>
    /// The engine's text output: every text-drawing path records here what it drew, and the game
    /// takes the lines of a frame to show them.
    /// </summary>
    public static class TextRecorder
    {
        private static readonly List<string> lines = new List<string>();

        public static void record(string path, string text)
        {
            lock (lines)
                lines.Add(path + ": " + text);
        }

        public static List<string> take()
        {
            lock (lines)
            {
                var ret = new List<string>(lines);
                lines.Clear();
                return ret;
            }
        }

        /// <summary>
        /// Width in pixels at a font size: half the size for ASCII, the whole size for the rest.
        /// </summary>
        public static int width(string text, int size)
        {
            int w = 0;
            foreach (char c in text)
                w += c < 0x80 ? size / 2 : size;
            return w;
        }
    }
}

namespace Yukar.Common.Tool
{
    public static class CommandList
    {
        /// <summary>
        /// Appends the texts of a script's commands, in order.
        /// </summary>
        public static void getCommandListStrings(List<Script.Command> commands, List<string> list)
        {
            foreach (var command in commands)
                list.AddRange(command.attrList);
        }
    }
}

namespace Yukar.Common.Util
{
    public static class file
    {
        public static string[] getFiles(string path, string filter, SearchOption option)
        {
            return Directory.GetFiles(path, filter, option);
        }

        public static string[] getDirectories(string path, string filter, SearchOption option)
        {
            return Directory.GetDirectories(path, filter, option);
        }
    }
}

namespace SharpZalvabexGfx
{
    /// <summary>
    /// The string variant of the sprite batch's text drawing.
    /// </summary>
    public static class SpriteBatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void drawText(int x, int y, string text)
        {
            Yukar.Common.TextRecorder.record("common.SpriteBatch.drawText", text);
        }
    }

    public static class Font
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int measureString(string text)
        {
            Yukar.Common.TextRecorder.record("common.Font.measureString", text);
            return Yukar.Common.TextRecorder.width(text, 16);
        }
    }
}
