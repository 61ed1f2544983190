using System;
using System.IO;
using System.Runtime.InteropServices;

namespace qualavex.agent.net.debug
{
    /// <summary>
    /// Gives the (windowed) application a console window for its Console output while debugging.
    /// </summary>
    public static class ConsoleManager
    {
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        public static void Show()
        {
            if (GetConsoleWindow() == IntPtr.Zero && AllocConsole())
            {
                StreamWriter output = new StreamWriter(Console.OpenStandardOutput());
                output.AutoFlush = true;
                Console.SetOut(output);
            }
        }
    }
}
