// The host program of the Revit stand-in: the application, its documents, the add-ins and the typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Autodesk.ADPDesktopSDK.Facets;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.Host
{
    internal class Session
    {
        public static Session Current;

        private const string Marker = "Revit stand-in project document (the model is kept in the host's memory)";
        private readonly ApplicationServices.Application _app = new ApplicationServices.Application();
        private readonly ControlledApplication _controlled = new ControlledApplication();
        private readonly UIControlledApplication _uiControlled;
        private readonly UIApplication _uiApp;
        private readonly List<IExternalApplication> _addIns = new List<IExternalApplication>();
        private readonly List<UIDocument> _open = new List<UIDocument>();
        // The models of documents saved at a path, kept after closing so that reopening gives them back.
        private readonly Dictionary<string, Document> _models = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        private readonly Label _status = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        private bool _busy;
        private bool _shutDown;
        private string _lastIdlingError;

        public Session()
        {
            _uiControlled = new UIControlledApplication(_controlled);
            _uiApp = new UIApplication(_app);
            // As large as the screen, as Revit's main window usually is: the add-in's dialogs open centred
            // on it, and a small window near the screen's corner would put them partly off-screen.
            MainForm = new System.Windows.Forms.Form { Text = "Revit stand-in", StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.WorkingArea };
            MainForm.Controls.Add(_status);
            _app.AdpDataSent += (doc, core) => Console.WriteLine("adp: envelope kept");
            ShowActive();
        }

        // True while a command or the add-ins' Idling work runs.
        public bool Busy => _busy;

        // The main window: the first open form, the owner of the add-ins' dialogs.
        public System.Windows.Forms.Form MainForm { get; }

        public void Start(string[] manifests)
        {
            _uiApp.MainWindowHandle = MainForm.Handle;
            foreach (string manifest in manifests)
            {
                Guard("manifest " + manifest, () => LoadManifest(manifest));
            }
            Timer idling = new Timer { Interval = 200 };
            idling.Tick += (s, e) => RaiseIdling();
            idling.Start();
            Console.WriteLine("ready");
        }

        private void LoadManifest(string manifest)
        {
            // Only entries of Type Application are loaded, and AddInId and VendorId are not read;
            // Revit also loads Command entries as external tools and requires those ids.
            foreach (XElement addIn in XDocument.Load(manifest).Descendants("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                string assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), ((string)addIn.Element("Assembly")).Trim());
                string className = ((string)addIn.Element("FullClassName")).Trim();
                IExternalApplication app = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance(className, false);
                Console.WriteLine("addin loaded: " + className + " from " + assemblyPath);
                _addIns.Add(app);
                Result result = app.OnStartup(_uiControlled);
                Console.WriteLine("addin OnStartup: " + result);
            }
        }

        // Revit raises Idling while it waits for the user, never while a command or an Idling handler runs.
        internal void RaiseIdling()
        {
            if (_busy || _shutDown)
            {
                return;
            }
            _busy = true;
            try
            {
                _uiControlled.RaiseIdling(_uiApp);
            }
            catch (Exception e)
            {
                if (e.ToString() != _lastIdlingError)
                {
                    Console.WriteLine("error in Idling: " + e);
                }
                _lastIdlingError = e.ToString();
            }
            finally
            {
                _busy = false;
            }
        }

        public void Run(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            if (words[0].Length == 0)
            {
                return;
            }
            Console.WriteLine("> " + line.Trim());
            _busy = true;
            try
            {
                switch (words[0])
                {
                    case "open": Open(arg); break;
                    // The new document raises no event here; Revit raises DocumentCreated for it.
                    case "new": Activate(new UIDocument(new Document(_app, ""))); Console.WriteLine("document new: (unsaved)"); break;
                    case "saveas": if (RequireDocument()) SaveAs(_uiApp.ActiveUIDocument, arg); break;
                    case "close": if (RequireDocument()) Close(_uiApp.ActiveUIDocument); break;
                    case "sharedparams": SharedParameters(arg); break;
                    case "select": if (RequireDocument()) Select(arg); break;
                    case "press": Press(arg); break;
                    case "ribbon": Ribbon(); break;
                    case "elements": if (RequireDocument()) Elements(); break;
                    case "projectinfo": if (RequireDocument()) PrintElement("projectinfo", _uiApp.ActiveUIDocument.Document.ProjectInformation); break;
                    case "adp": Adp(); break;
                    case "quit": Shutdown(); MainForm.Close(); break;
                    default: Console.WriteLine("unknown command: " + words[0] + " (open, new, saveas, close, sharedparams, select, press, ribbon, elements, projectinfo, adp, wait, quit)"); break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e);
            }
            finally
            {
                _busy = false;
            }
        }

        private bool RequireDocument()
        {
            if (_uiApp.ActiveUIDocument == null)
            {
                Console.WriteLine("no document open");
            }
            return _uiApp.ActiveUIDocument != null;
        }

        private void Open(string path)
        {
            string fullPath = Path.GetFullPath(path);
            UIDocument open = _open.FirstOrDefault(u => string.Equals(u.Document.PathName, fullPath, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                Activate(open);
                Console.WriteLine("document active: " + fullPath);
                return;
            }
            // An unknown path gives an empty model, and a missing file is created holding only the
            // marker line; Revit reads the model from the file and fails when the file does not
            // exist. A path opened earlier in this process gives back the same in-memory model.
            if (!_models.TryGetValue(fullPath, out Document doc))
            {
                doc = new Document(_app, fullPath);
                _models[fullPath] = doc;
                if (!File.Exists(fullPath))
                {
                    File.WriteAllText(fullPath, Marker + Environment.NewLine);
                }
            }
            Activate(new UIDocument(doc));
            Console.WriteLine("document opened: " + fullPath);
            // Only DocumentOpened is raised here; Revit raises DocumentOpening before it as well.
            Guard("DocumentOpened", () => _controlled.RaiseDocumentOpened(_app, new DocumentOpenedEventArgs(doc)));
        }

        private void Activate(UIDocument uiDoc)
        {
            _open.Remove(uiDoc);
            _open.Add(uiDoc);
            _uiApp.ActiveUIDocument = uiDoc;
            ShowActive();
        }

        // Also what UIDocument.SaveAs does once it has its path.
        public void SaveAs(UIDocument uiDoc, string path)
        {
            Document doc = uiDoc.Document;
            string originalPath = doc.PathName;
            string fullPath = Path.GetFullPath(path);
            doc.PathName = fullPath;
            _models[fullPath] = doc;
            // Only the marker line is written, and the model lives on in _models only for this
            // process; Revit writes the whole model to the file. No DocumentSavingAs is raised
            // first, unlike in Revit.
            File.WriteAllText(fullPath, Marker + Environment.NewLine);
            ShowActive();
            Console.WriteLine("document saved as: " + fullPath);
            Guard("DocumentSavedAs", () => _controlled.RaiseDocumentSavedAs(_app, new DocumentSavedAsEventArgs(doc, originalPath)));
        }

        private void Close(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            Guard("DocumentClosing", () => _controlled.RaiseDocumentClosing(_app, new DocumentClosingEventArgs(doc)));
            _open.Remove(uiDoc);
            _uiApp.ActiveUIDocument = _open.LastOrDefault();
            ShowActive();
            Console.WriteLine("document closed: " + (doc.PathName.Length == 0 ? "(unsaved)" : doc.PathName));
            Guard("DocumentClosed", () => _controlled.RaiseDocumentClosed(_app, new DocumentClosedEventArgs(doc.DocumentId)));
        }

        private void SharedParameters(string path)
        {
            _app.SharedParametersFilename = path.Length == 0 ? "" : Path.GetFullPath(path);
            Console.WriteLine("sharedparams: " + _app.SharedParametersFilename);
        }

        private void Select(string arg)
        {
            Document doc = _uiApp.ActiveUIDocument.Document;
            List<ElementId> ids = arg == "all"
                ? doc.Elements.Where(e => e.Category?.CategoryType == CategoryType.Model && !(e is ElementType) && !(e is GraphicsStyle)).Select(e => e.Id).ToList()
                : arg.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new ElementId(int.Parse(s))).Where(id => doc.GetElement(id) != null).ToList();
            _uiApp.ActiveUIDocument.Selection.SetElementIds(ids);
            Console.WriteLine("selected: " + (ids.Count == 0 ? "(nothing)" : string.Join(" ", ids)));
        }

        private IEnumerable<PushButton> Buttons => _uiControlled.Panels.SelectMany(p => p.Buttons);

        // As in Revit: the availability class, created from the button's assembly, decides; without one a
        // command is available while a document is open.
        private bool IsAvailable(PushButton button)
        {
            if (string.IsNullOrEmpty(button.AvailabilityClassName))
            {
                return _uiApp.ActiveUIDocument != null;
            }
            IExternalCommandAvailability availability = Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.AvailabilityClassName, false) as IExternalCommandAvailability;
            if (availability == null)
            {
                Console.WriteLine("button " + button.Name + " availability class not found: " + button.AvailabilityClassName);
                return false;
            }
            CategorySet categories = new CategorySet();
            if (_uiApp.ActiveUIDocument != null)
            {
                foreach (ElementId id in _uiApp.ActiveUIDocument.Selection.GetElementIds())
                {
                    categories.Insert(_uiApp.ActiveUIDocument.Document.GetElement(id)?.Category);
                }
            }
            try
            {
                return availability.IsCommandAvailable(_uiApp, categories);
            }
            catch (Exception e)
            {
                Console.WriteLine("button " + button.Name + " availability error: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private void Press(string name)
        {
            PushButton button = Buttons.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (button == null)
            {
                Console.WriteLine("press " + name + ": no such button");
                return;
            }
            if (!button.Enabled || !IsAvailable(button))
            {
                Console.WriteLine("press " + button.Name + ": unavailable");
                return;
            }
            IExternalCommand command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName, false);
            string message = "";
            Result result;
            try
            {
                // Revit shows the message in a dialog when a command returns Failed; here it is
                // printed whatever the result, and a thrown exception is printed and counted as
                // Failed.
                result = command.Execute(new ExternalCommandData(_uiApp), ref message, new ElementSet());
            }
            catch (Exception e)
            {
                Console.WriteLine("press " + button.Name + " error: " + e);
                result = Result.Failed;
            }
            Console.WriteLine("press " + button.Name + " result: " + result);
            if (!string.IsNullOrEmpty(message))
            {
                Console.WriteLine("press " + button.Name + " message: " + message);
            }
        }

        private void Ribbon()
        {
            foreach (RibbonPanel panel in _uiControlled.Panels)
            {
                Console.WriteLine("ribbon panel: " + panel.Name);
                foreach (PushButton b in panel.Buttons)
                {
                    string prefix = "button " + b.Name + " ";
                    BitmapSource image = b.LargeImage as BitmapSource;
                    Console.WriteLine(prefix + "text: " + b.ItemText);
                    Console.WriteLine(prefix + "command: " + b.ClassName);
                    Console.WriteLine(prefix + "availability: " + b.AvailabilityClassName);
                    Console.WriteLine(prefix + "tooltip: " + b.ToolTip);
                    Console.WriteLine(prefix + "image: " + (image == null ? "none" : image.PixelWidth + "x" + image.PixelHeight));
                    Console.WriteLine(prefix + "available: " + (b.Enabled && IsAvailable(b) ? "yes" : "no"));
                }
            }
        }

        private void Elements()
        {
            List<Element> elements = _uiApp.ActiveUIDocument.Document.Elements.ToList();
            Console.WriteLine("elements: " + elements.Count);
            foreach (Element e in elements)
            {
                PrintElement("element " + e.Id, e);
            }
        }

        private static void PrintElement(string prefix, Element e)
        {
            Console.WriteLine(prefix + " class: " + e.GetType().Name);
            Console.WriteLine(prefix + " category: " + (e.Category == null ? "none" : e.Category.BuiltInCategory + " (" + e.Category.Name + ")"));
            Console.WriteLine(prefix + " name: " + e.Name);
            List<GeometryObject> geometry = e.get_Geometry(new Options())?.ToList() ?? new List<GeometryObject>();
            Console.WriteLine(prefix + " geometry: " + geometry.Count);
            for (int i = 0; i < geometry.Count; i++)
            {
                Console.WriteLine(prefix + " geometry " + i + ": " + geometry[i]);
            }
            foreach (Parameter p in e.Parameters)
            {
                Console.WriteLine(prefix + " parameter " + p.Definition.Name + ": " + OneLine(ParameterValue(p)));
            }
            foreach (Autodesk.Revit.DB.ExtensibleStorage.Entity entity in e.Entities)
            {
                foreach (KeyValuePair<string, object> field in entity.Values)
                {
                    Console.WriteLine(prefix + " entity " + entity.Schema.SchemaName + "." + field.Key + ": " + OneLine(FieldValue(field.Value)));
                }
            }
        }

        private static string ParameterValue(Parameter p)
        {
            if (!p.HasValue)
            {
                return "(no value)";
            }
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString();
                case StorageType.Double: return p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                default: return p.AsElementId().ToString();
            }
        }

        // Values of several lines (indented JSON, say) are printed on one.
        private static string OneLine(string value)
        {
            return string.Join(" ", (value ?? "").Split('\n').Select(l => l.Trim()));
        }

        private static string FieldValue(object value)
        {
            if (value is System.Collections.IDictionary map)
            {
                return "{" + string.Join(", ", map.Keys.Cast<object>().Select(k => k + "=" + FieldValue(map[k]))) + "}";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void Adp()
        {
            Core core = _app.SentAdpData.LastOrDefault();
            if (core == null)
            {
                Console.WriteLine("adp: none");
                return;
            }
            Console.WriteLine("adp scope: " + core.Scope);
            Console.WriteLine("adp type: " + core.Type);
            foreach (object facet in core.Facets)
            {
                if (facet is Component component)
                {
                    Console.WriteLine("adp component.name: " + component.ComponentName);
                    Console.WriteLine("adp component.type: " + component.ComponentType);
                }
                else if (facet is Content content)
                {
                    foreach (KeyValuePair<string, string> meta in content.ContentMeta)
                    {
                        Console.WriteLine("adp " + meta.Key + ": " + meta.Value);
                    }
                }
            }
        }

        public void Shutdown()
        {
            if (_shutDown)
            {
                return;
            }
            _shutDown = true;
            foreach (IExternalApplication app in _addIns)
            {
                Guard("OnShutdown", () => Console.WriteLine("addin OnShutdown: " + app.OnShutdown(_uiControlled)));
            }
            Console.WriteLine("quit");
        }

        private void ShowActive()
        {
            Document doc = _uiApp.ActiveUIDocument?.Document;
            _status.Text = doc == null ? "No document open" : doc.PathName.Length == 0 ? "Unsaved document" : doc.PathName;
            MainForm.Text = "Revit stand-in" + (doc == null ? "" : " - " + (doc.PathName.Length == 0 ? "unsaved" : Path.GetFileName(doc.PathName)));
        }

        private static void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine("error in " + what + ": " + e);
            }
        }
    }
}
