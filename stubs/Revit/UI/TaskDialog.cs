// Stand-in for the Revit API (Autodesk.Revit.UI): the task dialog, printed to standard output; where it offers buttons the next input line is the answer.
using System;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    public class TaskDialog : IDisposable
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            using (TaskDialog dialog = new TaskDialog(title) { MainInstruction = mainInstruction })
            {
                return dialog.Show();
            }
        }

        /// <summary>
        /// Unlike Revit, which shows a modal window, this prints the dialog, and a missing or
        /// unrecognised answer line counts as Cancel.
        /// </summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine("taskdialog title: " + Title);
            foreach (string text in new[] { MainInstruction, MainContent })
            {
                foreach (string line in (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Console.WriteLine("taskdialog text: " + line);
                }
            }
            if (CommonButtons == TaskDialogCommonButtons.None)
            {
                return TaskDialogResult.Close;
            }
            Console.WriteLine("taskdialog buttons: " + CommonButtons + " (answer on the next input line)");
            string answer = Host.Input.NextLine();
            TaskDialogResult result;
            if (answer == null || !Enum.TryParse(answer.Trim(), true, out result))
            {
                result = TaskDialogResult.Cancel;
            }
            Console.WriteLine("taskdialog answer: " + result);
            return result;
        }

        public void Dispose()
        {
        }
    }
}
