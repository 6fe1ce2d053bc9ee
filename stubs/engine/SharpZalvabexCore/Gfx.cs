// Stand-in for the game engine's SharpZalvabexCore assembly: system fonts and the sprite batch that draws UTF-8 text.
extern alias commonlib;
using System.Runtime.CompilerServices;
using System.Text;
using TextRecorder = commonlib::Yukar.Common.TextRecorder;

namespace SharpZalvabexGfx
{
    public class Font
    {
        public readonly string faceName;
        public readonly int size;

        /// <summary>
        /// The first face name is the one used.
        /// </summary>
        public Font(string[] faceNames, int size)
        {
            faceName = faceNames.Length > 0 ? faceNames[0] : null;
            this.size = size;
        }

        /// <summary>
        /// faceName is UTF-16, as the system takes it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Font newSystemFont(byte[] faceName, uint height, bool bold)
        {
            return new Font(new string[] { Encoding.Unicode.GetString(faceName).TrimEnd('\0') }, (int)height);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Font newSystemFontGdi(byte[] faceName, uint height, bool bold)
        {
            return new Font(new string[] { Encoding.Unicode.GetString(faceName).TrimEnd('\0') }, (int)height);
        }

        /// <summary>
        /// text is UTF-8.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int measureString(byte[] text)
        {
            string s = Encoding.UTF8.GetString(text);
            TextRecorder.record("Font.measureString", s);
            return TextRecorder.width(s, size);
        }
    }

    public static class SpriteBatch
    {
        public static Font defaultFont;

        /// <summary>
        /// text is UTF-8.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void drawText(Font font, byte[] text, int x, int y)
        {
            TextRecorder.record("SpriteBatch.drawText", Encoding.UTF8.GetString(text));
        }
    }
}
