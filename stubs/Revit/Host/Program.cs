// The host program of the Revit stand-in: loads the add-ins named in the .addin manifests and serves typed commands.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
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
                Thread dispatcher = new Thread(() => Dispatch(session));
                dispatcher.IsBackground = true;
                dispatcher.Start();
            };
            mainForm.FormClosing += (s, e) => session.Shutdown();
            Application.Run(mainForm);
            return 0;
        }

        // Runs each input line as a command on the UI thread, one after another; `wait` keeps the UI
        // thread free (message loop and Idling run). The end of input quits.
        private static void Dispatch(Session session)
        {
            string line;
            while ((line = Input.NextLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                if (words[0] == "wait")
                {
                    Console.WriteLine("> " + line.Trim());
                    int.TryParse(words.Length > 1 ? words[1] : "", out int ms);
                    Thread.Sleep(ms);
                    Console.WriteLine("waited: " + ms + " ms");
                    continue;
                }
                if (!RunOnUiThread(session, line) || words[0] == "quit")
                {
                    return;
                }
            }
            Console.WriteLine("end of input");
            RunOnUiThread(session, "quit");
        }

        // False once the main window is gone.
        private static bool RunOnUiThread(Session session, string line)
        {
            try
            {
                session.MainForm.Invoke((Action)(() => session.Run(line)));
                return true;
            }
            catch (Exception e) when (e is InvalidOperationException || e is ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
