/*
 * Re-indents a JSON string in one pass over its characters. Quoted strings are copied verbatim,
 * brackets and commas drive line breaks and nesting depth, colons get a space on each side, and
 * other whitespace is dropped. DatasetSchema and DataMemberAttribute are small types declared
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace fastJSON
{
    internal static class Formatter
    {
        /// <summary>
        /// A zero or negative count appends nothing, so an unmatched closing bracket just loses its
        /// indent.
        /// </summary>
        static void AppendIndent(StringBuilder sb, int count, string indent)
        {
            for (; count > 0; --count)
                sb.Append(indent);
        }

        /// <summary>
        /// Print a formatted json string (pretty print) from a json input string
        /// with the indent width of the default parameters
        /// </summary>
        public static string PrettyPrint(string input)
        {
            return PrettyPrint(input, new string(' ', JSON.Parameters.FormatterIndentSpaces));
        }

        /// <summary>
        /// Print a formatted json string (pretty print) from a json input string
        /// </summary>
        public static string PrettyPrint(string input, string spaces)
        {
            StringBuilder output = new StringBuilder();
            int tabCount = 0;
            int inputLength = input.Length;
            char[] chars = input.ToCharArray();

            for (int i = 0; i < inputLength; ++i)
            {
                char ch = chars[i];

                // A backslash copies itself and the following character unchecked, so the escaped
                // quote in "a\"b" stays inside the string. The loop ends holding the closing
                // quote, which the default case below appends. An unterminated string reads past
                // the array and throws IndexOutOfRangeException.
                if (ch == '\"')
                {
                    bool insideString = true;
                    while (insideString)
                    {
                        output.Append(ch);
                        ch = chars[++i];

                        if (ch == '\\')
                        {
                            output.Append(ch);
                            ch = chars[++i];
                        }
                        else if (ch == '\"')
                        {
                            insideString = false;
                        }
                    }
                }

                // For example, {"a":1,"b":[2]} becomes the lines {, "a" : 1,, "b" : [, 2, ] and },
                // indented one step for each bracket still open.
                switch (ch)
                {
                    case '{':
                    case '[':
                        output.Append(ch);
                        output.AppendLine();
                        AppendIndent(output, ++tabCount, spaces);
                        break;
                    case '}':
                    case ']':
                        output.AppendLine();
                        AppendIndent(output, --tabCount, spaces);
                        output.Append(ch);
                        break;
                    case ',':
                        output.Append(ch);
                        output.AppendLine();
                        AppendIndent(output, tabCount, spaces);
                        break;
                    case ':':
                        output.Append(" : ");
                        break;
                    default:
                        if (!char.IsWhiteSpace(ch))
                            output.Append(ch);
                        break;
                }
            }
            return output.ToString();
        }
    }
    [Serializable]
    public sealed class DatasetSchema
    {
        public List<String> Info;
        public String Name;
    }
    /// <summary>
    /// May be applied once to a class, struct, field or property, and carries only a Name.
    /// </summary>
    [System.AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class DataMemberAttribute : System.Attribute
    {
        public String Name { get; set; }
    }
}
