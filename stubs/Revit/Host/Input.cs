// The host program of the Revit stand-in: standard input, read one line at a time on a background thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Autodesk.Revit.Host
{
    // Commands and the answers that task dialogs and SaveAs ask for share one queue of input lines.
    internal static class Input
    {
        private static readonly BlockingCollection<string> s_lines = new BlockingCollection<string>();

        public static void Start()
        {
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    s_lines.Add(line);
                }
                s_lines.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();
        }

        // A line already typed, or null when none waits.
        public static string TypedLine()
        {
            return s_lines.TryTake(out string line) ? line : null;
        }

        // True once the input has ended and every line was taken.
        public static bool Ended => s_lines.IsCompleted;

        // The next line, or null at the end of input.
        public static string NextLine()
        {
            return s_lines.TryTake(out string line, Timeout.Infinite) ? line : null;
        }
    }
}
