// Stand-in for the Revit API (Autodesk.Revit.UI): the ribbon panel and its push buttons, kept for the host to list and press.
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { Url, ChmFile, ContextId }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string helpPath)
        {
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        public ImageSource LargeImage { get; set; }

        public void SetContextualHelp(ContextualHelp help)
        {
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }
        internal List<PushButton> Buttons { get; } = new List<PushButton>();

        /// <summary>
        /// In Revit a separator is added between items; this stub adds nothing, so only buttons are
        /// kept.
        /// </summary>
        public RibbonItem AddItem(PushButtonData data)
        {
            PushButton button = new PushButton(data);
            Buttons.Add(button);
            return button;
        }

        public void AddSeparator()
        {
        }
    }
}
