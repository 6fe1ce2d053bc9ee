using System.IO;
using System.Reflection;
using Yukar.Common.Rom;

namespace BakinPlayerWrapper
{
    public partial class BakinClass
    {
        /// <summary>
        /// Writes the event through the engine's own text export, the instance method of Event
        /// that takes a single TextWriter; nothing is written when the engine has none.
        /// </summary>
        private static void SaveEventToTextCompat(Event ev, TextWriter writer)
        {
            foreach (MethodInfo method in ev.GetType().GetMethods(allFlag))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (!method.IsStatic && parameters.Length == 1 && parameters[0].ParameterType == typeof(TextWriter))
                {
                    method.Invoke(ev, new object[] { writer });
                    return;
                }
            }
        }
    }
}
