using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.IWExportToRevit.Tests
{
    /// <summary>
    /// The host stand-in's session in this process: the add-in is loaded from its manifest and started
    /// as the host program does, commands are typed lines, and the Windows Forms dialogs the add-in
    /// opens are answered by the test through <see cref="Answer"/>.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        private readonly Session _session = new Session();
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private readonly Timer _dialogs = new Timer { Interval = 100 };
        private readonly Queue<Func<Form, bool>> _answers = new Queue<Func<Form, bool>>();

        public Host()
        {
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "iwtest-" + Guid.NewGuid().ToString("N"))).FullName;
            Console.SetOut(_out);
            Session.Current = _session;
            _session.MainForm.Show();
            _session.Start(new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autodesk.IWExportToRevit.addin") });
            _dialogs.Tick += (s, e) => AnswerOpenDialog();
            _dialogs.Start();
        }

        /// <summary>A fresh folder for this test's documents and files.</summary>
        public string Folder { get; }

        /// <summary>The title of every dialog form answered, in order.</summary>
        public List<string> DialogsAnswered { get; } = new List<string>();

        /// <summary>Runs the lines as host commands and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                _session.Run(line);
            }
            return _out.ToString().Substring(start);
        }

        /// <summary>One idle tick of the host, as between two user actions.</summary>
        public string Idle()
        {
            int start = _out.GetStringBuilder().Length;
            _session.RaiseIdling();
            return _out.ToString().Substring(start);
        }

        /// <summary>The next dialog that comes up is handed to the answer; true when it has answered.</summary>
        public void Answer(Func<Form, bool> answer) => _answers.Enqueue(answer);

        /// <summary>Types the path into the next file dialog and presses its Open or Save button.</summary>
        public void AnswerFileDialog(string path) => Answer(form =>
        {
            Controls(form).OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ElementAt(1).Text = path;
            Controls(form).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            return true;
        });

        /// <summary>Presses the button with that text on the next dialog.</summary>
        public void AnswerButton(string text) => Answer(form =>
        {
            Button button = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Visible);
            button?.PerformClick();
            return button != null;
        });

        public static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in Controls(child))
                {
                    yield return grandChild;
                }
            }
        }

        /// <summary>Copies the README's sample exchange (or its update) into this test's folder; returns the .imx path.</summary>
        public string CopySample(bool update = false)
        {
            string from = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "examples", update ? "update" : "");
            foreach (string extension in new[] { ".imx", ".json" })
            {
                File.Copy(Path.Combine(from, "Overpass" + extension), Path.Combine(Folder, "Overpass" + extension), true);
            }
            return Path.Combine(Folder, "Overpass.imx");
        }

        /// <summary>Opens a saved project document with a shared parameters file and imports the sample (its .imx and .json changed by the edits, if any) through the ribbon.</summary>
        public string ImportSample(Func<string, string> edit = null, Func<string, string> editStatus = null)
        {
            File.WriteAllText(Path.Combine(Folder, "shared.txt"), "");
            string imx = CopySample();
            if (edit != null)
            {
                File.WriteAllText(imx, edit(File.ReadAllText(imx)));
            }
            if (editStatus != null)
            {
                File.WriteAllText(Path.ChangeExtension(imx, ".json"), editStatus(File.ReadAllText(Path.ChangeExtension(imx, ".json"))));
            }
            AnswerFileDialog(imx);
            return Run("sharedparams " + Path.Combine(Folder, "shared.txt"), "open " + Path.Combine(Folder, "project.rvt"), "press ImportIMX", "elements");
        }

        /// <summary>Idle ticks until a dialog has been answered or the time is up.</summary>
        public string IdleUntilAnswered(int milliseconds = 15000)
        {
            string printed = "";
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (_answers.Count > 0 && DateTime.Now < end)
            {
                printed += Idle();
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
            return printed;
        }

        private void AnswerOpenDialog()
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != _session.MainForm && f.Visible && f.Modal);
            if (dialog == null)
            {
                return;
            }
            if (_answers.Count == 0)
            {
                // Unasked for: closed, so that a test fails instead of waiting for ever.
                DialogsAnswered.Add("unexpected: " + dialog.Text);
                dialog.Close();
                return;
            }
            if (_answers.Peek()(dialog))
            {
                _answers.Dequeue();
                DialogsAnswered.Add(dialog.Text);
            }
        }

        public void Dispose()
        {
            _dialogs.Dispose();
            _session.Shutdown();
            _session.MainForm.Dispose();
            Console.SetOut(_console);
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
