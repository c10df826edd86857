/*
 * Writes colored text to the BepInEx console by finding its ConsoleManager through reflection
 * once, in the static constructor, and caching the color setter and console writer. Each public
 * extension method passes its message and color to WriteColored, which sets the color, writes,
 * then restores gray.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace MyFoothold
{
    public static class ColoredLogging
    {
        private static readonly MethodInfo SetConsoleColorMethod;
        private static readonly System.IO.TextWriter ConsoleStream;

        /// <summary>
        /// If the ConsoleManager type, method or property is not found, the matching field stays
        /// null, so color calls do nothing and messages are dropped without error.
        /// </summary>
        static ColoredLogging()
        {
            var assembly = typeof(BaseUnityPlugin).Assembly;
            var consoleManagerType = assembly.GetType("BepInEx.ConsoleManager");
            if (consoleManagerType != null)
            {
                SetConsoleColorMethod = consoleManagerType.GetMethod(
                    "SetConsoleColor",
                    BindingFlags.Static | BindingFlags.Public
                );
                // The "?." keeps a missing property from throwing; the writer is read once and
                // reused.
                ConsoleStream = consoleManagerType
                    .GetProperty("ConsoleStream", BindingFlags.Static | BindingFlags.Public)?
                    .GetValue(null) as System.IO.TextWriter;
            }
        }

        private static void SetColor(ConsoleColor color)
        {
            SetConsoleColorMethod?.Invoke(null, new object[] { color });
        }

        private static void WriteColored(string message, ConsoleColor color, bool newline = true)
        {
            // Without a console writer the message is discarded.
            if (ConsoleStream == null)
                return;

            // Color goes on before the write and back to gray after, so later console output is
            // not tinted.
            SetColor(color);
            if (newline)
                ConsoleStream.WriteLine(message);
            else
                ConsoleStream.Write(message);

            // Reset to BepInEx default (Gray)
            SetColor(ConsoleColor.Gray);
        }

        public static void LogColor(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Gray)
            => WriteColored(message, color);

        /// <summary>
        /// These methods differ only in default color; passing a color makes them all behave alike.
        /// </summary>
        public static void LogColorW(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Yellow)
            => WriteColored(message, color);

        public static void LogColorE(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Red)
            => WriteColored(message, color);

        public static void LogColorS(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Green)
            => WriteColored(message, color);

        public static void LogColorM(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Magenta)
            => WriteColored(message, color);

        public static void LogColorC(this ManualLogSource log, string message, ConsoleColor color = ConsoleColor.Cyan)
            => WriteColored(message, color);
    }
}
