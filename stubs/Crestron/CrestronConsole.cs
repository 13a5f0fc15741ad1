/*
 * Stand-in for Crestron's control-system console (Crestron's SDK cannot be had here). PrintLine
 * writes a console line; SendControlSystemCommand asks the processor, which the host (example or
 * test) stands for by setting ControlSystem. With none set it answers false and an empty response.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>
        /// Answers a console command the way the processor would, or null when it has no answer.
        /// </summary>
        public static Func<string, string> ControlSystem;

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            string answer = ControlSystem?.Invoke(command);
            response = answer ?? string.Empty;
            return answer != null;
        }
    }
}
