// The host program of the Revit stand-in: loads the add-ins named in the .addin manifests and serves typed commands.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Autodesk.Revit.Host
{
    internal static class Program
    {
        // Manifests: the paths given as arguments, else every *.addin beside the exe.
        [STAThread]
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Console.WriteLine("error: " + e.Exception);
            string[] manifests = args.Length > 0
                ? args.Select(Path.GetFullPath).ToArray()
                : Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.addin");

            Session session = new Session();
            Session.Current = session;
            Form mainForm = session.MainForm;
            mainForm.Shown += (s, e) =>
            {
                session.Start(manifests);
                Input.Start();
                Timer dispatcher = new Timer { Interval = 50 };
                dispatcher.Tick += (s2, e2) => Dispatch(session, dispatcher);
                dispatcher.Start();
            };
            mainForm.FormClosing += (s, e) => session.Shutdown();
            Application.Run(mainForm);
            return 0;
        }

        // The end of a `wait`, and how long it was; a command typed while the add-in was busy.
        private static DateTime s_waitEnd;
        private static int s_waited = -1;
        private static string s_held;

        // Runs each input line as a command on the UI thread, one after another, and only while no command
        // and no Idling work of the add-ins runs (with the windows they open there): a command typed
        // meanwhile runs after it. A task dialog or the SaveAs prompt takes the next line as its answer.
        // `wait` keeps the UI thread free (message loop and Idling run) before the next line. The end of
        // input quits.
        private static void Dispatch(Session session, Timer dispatcher)
        {
            if (s_waited >= 0)
            {
                if (DateTime.Now < s_waitEnd)
                {
                    return;
                }
                Console.WriteLine("waited: " + s_waited + " ms");
                s_waited = -1;
            }
            string line = s_held ?? Input.TypedLine();
            s_held = null;
            if (line == null)
            {
                if (Input.Ended && !session.Busy)
                {
                    dispatcher.Stop();
                    Console.WriteLine("end of input");
                    session.Run("quit");
                }
                return;
            }
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            if (words[0] == "wait")
            {
                Console.WriteLine("> " + line.Trim());
                int.TryParse(words.Length > 1 ? words[1] : "", out s_waited);
                s_waited = Math.Max(s_waited, 0);
                s_waitEnd = DateTime.Now.AddMilliseconds(s_waited);
                return;
            }
            if (session.Busy)
            {
                s_held = line;
                return;
            }
            if (words[0] == "quit")
            {
                dispatcher.Stop();
            }
            session.Run(line);
        }
    }
}
