// Plain stand-in for the SolidWorks application (a CAD system is not rebuilt here). It implements
// the interop interfaces of Interop.cs in memory: documents are read from the stand-in's own JSON
// model files (.sldprt, .sldasm, .slddrw), changes stay in memory, and exports write plain files
// that name the document and configuration they came from. No geometry and no rendering.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace CadHost
{
    /// <summary>
    /// Contents of a model file of the stand-in.
    /// </summary>
    public class ModelFile
    {
        [JsonProperty("properties")] public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        [JsonProperty("active_configuration")] public string ActiveConfiguration { get; set; }
        [JsonProperty("configurations")] public List<ConfigurationFile> Configurations { get; set; } = new List<ConfigurationFile>();
        [JsonProperty("features")] public List<string> Features { get; set; } = new List<string>();
        [JsonProperty("box")] public double[] Box { get; set; }
        [JsonProperty("components")] public List<ComponentFile> Components { get; set; } = new List<ComponentFile>();
        [JsonProperty("references")] public List<string> References { get; set; } = new List<string>();
    }

    public class ConfigurationFile
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("properties")] public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        [JsonProperty("bom_part_no_option")] public int BomPartNoOption { get; set; } = 2;
        [JsonProperty("alternate_name")] public string AlternateName { get; set; } = string.Empty;
    }

    public class ComponentFile
    {
        [JsonProperty("file")] public string File { get; set; }
        [JsonProperty("configuration")] public string Configuration { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("suppressed")] public bool Suppressed { get; set; }
        [JsonProperty("exclude_from_bom")] public bool ExcludeFromBom { get; set; }
        [JsonProperty("envelope")] public bool Envelope { get; set; }
    }

    public class HostApplication : ISldWorks
    {
        public const string Version = "SOLIDWORKS 2024";
        private readonly Dictionary<string, HostModel> _loaded = new Dictionary<string, HostModel>(StringComparer.OrdinalIgnoreCase);
        private readonly List<HostModel> _open = new List<HostModel>();
        private readonly Dictionary<int, bool> _toggles = new Dictionary<int, bool>();
        private HostModel _active;
        private int _newDrawings;

        public HostCommandManager CommandManager { get; } = new HostCommandManager();
        public List<string> Messages { get; } = new List<string>();
        public string PropertyFolder { get; }

        public event Action<IModelDoc2> DocumentOpened;
        public event Action<IModelDoc2> DocumentCreated;
        public event Action<IModelDoc2> DocumentActivated;

        /// <summary>
        /// Registers the custom-property folder of this installation, as the installer does.
        /// </summary>
        public HostApplication()
        {
            PropertyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLIDWORKS", Version, "lang", "spanish");
            Directory.CreateDirectory(PropertyFolder);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SolidWorks\" + Version + @"\ExtReferences"))
            {
                key.SetValue("Custom Property Folders", PropertyFolder);
            }
        }

        public IModelDoc2 IActiveDoc2 => _active;
        public object ActiveDoc => _active;
        public HostCommandManager GetCommandManager(int cookie) => CommandManager;
        public int GetProcessID() => Process.GetCurrentProcess().Id;
        /// <summary>
        /// A toggle that was never set reads false here; SOLIDWORKS returns the user's stored
        /// setting.
        /// </summary>
        public bool GetUserPreferenceToggle(int userPreferenceToggle) => _toggles.TryGetValue(userPreferenceToggle, out var on) && on;
        public void SetUserPreferenceToggle(int userPreferenceToggle, bool onFlag) => _toggles[userPreferenceToggle] = onFlag;

        /// <summary>
        /// No templates are installed: every preference path is empty.
        /// </summary>
        public string GetUserPreferenceStringValue(int userPreference) => string.Empty;

        /// <summary>
        /// Loads a model file once; every component and caller then shares the same document.
        /// </summary>
        public HostModel Load(string path)
        {
            path = Path.GetFullPath(path);
            if (!_loaded.TryGetValue(path, out var model))
            {
                if (!File.Exists(path)) return null;
                var data = JsonConvert.DeserializeObject<ModelFile>(File.ReadAllText(path)) ?? new ModelFile();
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".sldasm": model = new HostAssembly(this, path, data); break;
                    case ".slddrw": model = new HostDrawing(this, path, data); break;
                    default: model = new HostPart(this, path, data); break;
                }
                _loaded[path] = model;
            }
            return model;
        }

        /// <summary>
        /// Returns only a drawing's referenced paths, gives null for parts and assemblies, and
        /// ignores the three flags; SOLIDWORKS returns the dependencies of any document type as
        /// pairs of file name and path.
        /// </summary>
        public object GetDocumentDependencies2(string document, bool traverseFlag, bool searchFlag, bool addReadOnlyInfo)
        {
            return (Load(document) as HostDrawing)?.References.ToArray();
        }

        public object GetOpenDocumentByName(string documentName)
        {
            return _open.FirstOrDefault(m => string.Equals(m.GetPathName(), documentName, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(m.GetTitle(), documentName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The type, options and configuration arguments are ignored in this stub, and the document
        /// opens in its stored active configuration; SOLIDWORKS uses them, for example to open the
        /// named configuration.
        /// </summary>
        public IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings)
        {
            var model = Load(fileName);
            if (model == null)
            {
                errors = 2;
                return null;
            }
            bool isNew = !_open.Contains(model);
            if (isNew) _open.Add(model);
            _active = model;
            if (isNew) DocumentOpened?.Invoke(model);
            DocumentActivated?.Invoke(model);
            return model;
        }

        /// <summary>
        /// The template, paper size and sheet size are ignored and the result is always an empty
        /// drawing; SOLIDWORKS creates the document type that its template defines.
        /// </summary>
        public object NewDocument(string templateName, int paperSize, double width, double height)
        {
            var drawing = new HostDrawing(this, string.Empty, new ModelFile()) { NewTitle = "Dibujo" + (++_newDrawings) };
            _open.Add(drawing);
            _active = drawing;
            DocumentCreated?.Invoke(drawing);
            return drawing;
        }

        public void CloseDoc(string name)
        {
            if (GetOpenDocumentByName(name) is HostModel model)
            {
                _open.Remove(model);
                if (_active == model) _active = _open.LastOrDefault();
            }
        }

        /// <summary>
        /// Returns 1 whatever buttons are asked for, and shows no dialog; SOLIDWORKS shows a
        /// message box and returns the button the user clicked.
        /// </summary>
        public int SendMsgToUser2(string message, int icon, int buttons)
        {
            Messages.Add(message);
            Console.WriteLine(message);
            return 1;
        }

        /// <summary>
        /// Clicks a command of the tab shown for the active document type, as the user does.
        /// </summary>
        public bool ClickCommand(string commandName)
        {
            int docType = _active == null ? (int)swDocumentTypes_e.swDocPART : ((IModelDoc2)_active).GetType();
            var command = CommandManager.Tabs.Where(t => t.DocumentType == docType)
                .SelectMany(t => t.Commands).FirstOrDefault(c => c.Name == commandName);
            command.Click?.Invoke();
            return command.Click != null;
        }
    }

    public class HostModel : IModelDoc2, IModelDocExtension
    {
        protected readonly HostApplication App;
        private string _path;
        public string NewTitle { get; set; }
        public HostPropertyManager DocumentProperties { get; } = new HostPropertyManager(null);
        public List<HostConfiguration> Configurations { get; } = new List<HostConfiguration>();
        public HostConfiguration ActiveConfiguration { get; private set; }
        public List<string> Features { get; }
        public List<string> Notes { get; } = new List<string>();
        public virtual int DocumentType => (int)swDocumentTypes_e.swDocPART;

        public HostModel(HostApplication app, string path, ModelFile data)
        {
            App = app;
            _path = path;
            Features = data.Features;
            foreach (var kv in data.Properties) DocumentProperties.Add3(kv.Key, (int)swCustomInfoType_e.swCustomInfoText, kv.Value, 1);
            if (DocumentType != (int)swDocumentTypes_e.swDocDRAWING)
            {
                if (data.Configurations.Count == 0) data.Configurations.Add(new ConfigurationFile { Name = "Predeterminado" });
                foreach (var cfg in data.Configurations) Configurations.Add(new HostConfiguration(this, cfg));
                ActiveConfiguration = GetConfigurationByName(data.ActiveConfiguration) ?? Configurations[0];
            }
        }

        int IModelDoc2.GetType() => DocumentType;
        public IModelDocExtension Extension => this;
        public object GetConfigurationNames() => Configurations.Select(c => c.Name).ToArray();
        public object GetActiveConfiguration() => ActiveConfiguration;

        public HostConfiguration GetConfigurationByName(string name)
        {
            return Configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Empty in this stub; SOLIDWORKS marks the document as modified.
        /// </summary>
        public void SetSaveFlag() { }
        public string GetPathName() => _path;
        public string GetTitle() => string.IsNullOrEmpty(_path) ? NewTitle : Path.GetFileName(_path);

        public CustomPropertyManager get_CustomPropertyManager(string configName)
        {
            return string.IsNullOrEmpty(configName) ? DocumentProperties : GetConfigurationByName(configName)?.Properties;
        }

        public bool DeleteCustomInfo(string fieldName) => DeleteCustomInfo2(string.Empty, fieldName);

        public bool DeleteCustomInfo2(string configuration, string fieldName)
        {
            return get_CustomPropertyManager(configuration)?.Delete2(fieldName) == 0;
        }

        public bool AddCustomInfo3(string configuration, string fieldName, int fieldType, string fieldValue)
        {
            return get_CustomPropertyManager(configuration)?.Add3(fieldName, fieldType, fieldValue, (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew) == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
        }

        public string get_CustomInfo2(string configuration, string fieldName)
        {
            var cpm = get_CustomPropertyManager(configuration);
            return cpm != null && cpm.Get4(fieldName, false, out var raw, out _) ? raw : string.Empty;
        }

        public object FirstFeature()
        {
            HostFeature next = null;
            for (int i = Features.Count - 1; i >= 0; i--) next = new HostFeature(Features[i], next);
            return next;
        }

        public bool ShowConfiguration2(string configurationName)
        {
            var cfg = GetConfigurationByName(configurationName);
            if (cfg != null) ActiveConfiguration = cfg;
            return cfg != null;
        }

        public object InsertNote(string text)
        {
            Notes.Add(text);
            return new HostNote();
        }

        /// <summary>
        /// Empty in this stub; SOLIDWORKS zooms the active view to fit the model.
        /// </summary>
        public void ViewZoomtofit2() { }

        /// <summary>
        /// A white bitmap of the asked size; nothing is rendered.
        /// </summary>
        public bool SaveBMP(string fileName, int width, int height)
        {
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            return true;
        }

        /// <summary>
        /// Writes a plain file of the format asked by the extension, naming this document.
        /// </summary>
        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            string format = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
            if (format == "SLDDRW" && this is HostDrawing drawing)
            {
                File.WriteAllText(name, JsonConvert.SerializeObject(new ModelFile { References = drawing.References }));
                return true;
            }
            File.WriteAllText(name, Describe(format), Encoding.UTF8);
            return true;
        }

        public virtual string Describe(string format)
        {
            return $"{format}\nDocumento: {GetTitle()}\nConfiguración: {ActiveConfiguration?.Name}\n";
        }
    }

    public class HostPart : HostModel, PartDoc, IPartDoc
    {
        private readonly double[] _box;

        public HostPart(HostApplication app, string path, ModelFile data) : base(app, path, data) { _box = data.Box; }

        public object GetPartBox(bool noSubFeatures) => _box;

        /// <summary>
        /// Writes a DXF of the flat pattern only when the part has one.
        /// </summary>
        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views)
        {
            if (!Features.Contains("FlatPattern", StringComparer.OrdinalIgnoreCase)) return false;
            var sb = new StringBuilder();
            foreach (var line in Describe("DXF").TrimEnd('\n').Split('\n')) sb.Append("999\n").Append(line).Append('\n');
            sb.Append("0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            return true;
        }
    }

    public class HostAssembly : HostModel, AssemblyDoc
    {
        private readonly List<ComponentFile> _componentFiles;
        private List<HostComponent> _components;
        public override int DocumentType => (int)swDocumentTypes_e.swDocASSEMBLY;

        public HostAssembly(HostApplication app, string path, ModelFile data) : base(app, path, data) { _componentFiles = data.Components; }

        public List<HostComponent> Components
        {
            get
            {
                if (_components == null)
                {
                    string folder = Path.GetDirectoryName(GetPathName()) ?? string.Empty;
                    _components = _componentFiles.Select((c, i) => new HostComponent(App, Path.GetFullPath(Path.Combine(folder, c.File)), c, i + 1)).ToList();
                }
                return _components;
            }
        }

        public object GetComponents(bool toplevelOnly)
        {
            var all = new List<object>();
            foreach (var c in Components)
            {
                all.Add(c);
                if (!toplevelOnly && c.GetModelDoc2() is HostAssembly sub) all.AddRange((object[])sub.GetComponents(false));
            }
            return all.ToArray();
        }
    }

    public class HostDrawing : HostModel, IDrawingDoc
    {
        public List<string> References { get; }
        public HostSheet Sheet { get; } = new HostSheet();
        public override int DocumentType => (int)swDocumentTypes_e.swDocDRAWING;

        public HostDrawing(HostApplication app, string path, ModelFile data) : base(app, path, data)
        {
            string folder = string.IsNullOrEmpty(path) ? string.Empty : Path.GetDirectoryName(path);
            References = data.References.Select(r => Path.GetFullPath(Path.Combine(folder, r))).ToList();
        }

        public object GetCurrentSheet() => Sheet;

        /// <summary>
        /// Only checks that the model file loads and records it as a reference; SOLIDWORKS creates
        /// standard views of the model in first-angle projection.
        /// </summary>
        public bool Create1stAngleViews(string modelName)
        {
            if (App.Load(modelName) == null) return false;
            References.Add(Path.GetFullPath(modelName));
            return true;
        }

        /// <summary>
        /// Inserts nothing and returns an empty array; SOLIDWORKS imports the model's annotations
        /// into the drawing views.
        /// </summary>
        public object InsertModelAnnotations3(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch)
        {
            return new object[0];
        }

        public override string Describe(string format)
        {
            return $"{format}\nDocumento: {GetTitle()}\nEscala: {Sheet.Scale}\nModelos: {string.Join(", ", References.Select(Path.GetFileName))}\n" +
                   (Notes.Count > 0 ? "Notas: " + string.Join(" | ", Notes).Replace('\n', ' ') + "\n" : string.Empty);
        }
    }

    public class HostSheet : Sheet
    {
        public string Scale { get; private set; } = "1:1";

        public bool SetScale(double numerator, double denominator, bool firstAngle, bool useSheetScale)
        {
            Scale = $"{numerator}:{denominator}";
            return true;
        }
    }

    public class HostNote : INote, IAnnotation
    {
        public object GetAnnotation() => this;
        public bool SetPosition2(double x, double y, double z) => true;
    }

    public class HostConfiguration : Configuration
    {
        private readonly HostModel _model;
        public string Name { get; }
        public HostPropertyManager Properties { get; }
        public int BOMPartNoOption { get; }
        public string AlternateName { get; }

        public HostConfiguration(HostModel model, ConfigurationFile data)
        {
            _model = model;
            Name = data.Name;
            BOMPartNoOption = data.BomPartNoOption;
            AlternateName = data.AlternateName;
            Properties = new HostPropertyManager(model.DocumentProperties);
            foreach (var kv in data.Properties) Properties.Add3(kv.Key, (int)swCustomInfoType_e.swCustomInfoText, kv.Value, 1);
        }

        /// <summary>
        /// The root of an assembly's tree in this configuration; a part has none.
        /// </summary>
        public object GetRootComponent3(bool resolve)
        {
            return _model is HostAssembly asm ? new HostComponent(asm, Name) : null;
        }
    }

    public class HostComponent : Component2
    {
        private readonly HostApplication _app;
        private readonly string _path;
        private readonly HostAssembly _root;
        public string Name2 { get; }
        public string ReferencedConfiguration { get; }
        public bool ExcludeFromBOM { get; }
        public bool Suppressed { get; private set; }
        private readonly bool _envelope;

        public HostComponent(HostApplication app, string path, ComponentFile data, int index)
        {
            _app = app;
            _path = path;
            Name2 = data.Name ?? Path.GetFileNameWithoutExtension(path) + "-" + index;
            ReferencedConfiguration = data.Configuration ?? string.Empty;
            Suppressed = data.Suppressed;
            ExcludeFromBOM = data.ExcludeFromBom;
            _envelope = data.Envelope;
        }

        public HostComponent(HostAssembly root, string configuration)
        {
            _root = root;
            _path = root.GetPathName();
            Name2 = string.Empty;
            ReferencedConfiguration = configuration;
        }

        public bool IsSuppressed() => Suppressed;
        public int GetSuppression2() => Suppressed ? 0 : 2;
        public bool IsEnvelope() => _envelope;
        public string GetPathName() => _path;

        public int SetSuppression2(int state)
        {
            Suppressed = state == 0;
            return 1;
        }

        public object GetModelDoc2() => _root ?? (Suppressed ? null : _app.Load(_path));

        public object GetChildren()
        {
            var asm = GetModelDoc2() as HostAssembly;
            return asm == null ? new object[0] : asm.Components.Cast<object>().ToArray();
        }
    }

    public class HostFeature : IFeature
    {
        private readonly string _typeName;
        private readonly HostFeature _next;

        public HostFeature(string typeName, HostFeature next) { _typeName = typeName; _next = next; }

        public string GetTypeName2() => _typeName;
        public object GetNextFeature() => _next;
    }

    /// <summary>
    /// Custom properties of a document or a configuration; names compare without case.
    /// </summary>
    public class HostPropertyManager : CustomPropertyManager
    {
        private class Property
        {
            public string Name;
            public int Type;
            public string Value;
        }

        private readonly List<Property> _props = new List<Property>();
        private readonly HostPropertyManager _document;

        public HostPropertyManager(HostPropertyManager document) { _document = document; }

        private Property Find(string name) => _props.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public object GetNames() => _props.Select(p => p.Name).ToArray();

        /// <summary>
        /// The resolved value replaces each $PRP:"name" link by that property, here or on the
        /// document.
        /// </summary>
        public bool Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut)
        {
            var p = Find(fieldName);
            valOut = p?.Value ?? string.Empty;
            resolvedValOut = Regex.Replace(valOut, "\\$PRP:\"([^\"]+)\"", m =>
                (Find(m.Groups[1].Value) ?? _document?.Find(m.Groups[1].Value))?.Value ?? string.Empty);
            return p != null;
        }

        public int GetType2(string fieldName) => Find(fieldName)?.Type ?? (int)swCustomInfoType_e.swCustomInfoUnknown;

        public int Delete2(string fieldName) => _props.Remove(Find(fieldName)) ? 0 : 1;

        /// <summary>
        /// Returns 0 (added or changed) when the property was written; only-if-new on a property
        /// already there writes nothing and names the mismatch, of type or else of value.
        /// </summary>
        public int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting)
        {
            var p = Find(fieldName);
            if (p != null)
            {
                if (overwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew)
                {
                    return (int)(p.Type != fieldType ? swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstExistingType : swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstExistingValue);
                }
                _props.Remove(p);
            }
            _props.Add(new Property { Name = fieldName, Type = fieldType, Value = fieldValue ?? string.Empty });
            return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
        }

        public int Set2(string fieldName, string fieldValue)
        {
            var p = Find(fieldName);
            if (p == null) return (int)swCustomInfoSetResult_e.swCustomInfoSetResult_NotPresent;
            p.Value = fieldValue ?? string.Empty;
            return (int)swCustomInfoSetResult_e.swCustomInfoSetResult_OK;
        }

        /// <summary>
        /// Name, type and value of each property, as the host's property panel lists them.
        /// </summary>
        public IEnumerable<(string Name, string Type, string Value)> List()
        {
            return _props.Select(p => (p.Name, p.Type == (int)swCustomInfoType_e.swCustomInfoYesOrNo ? "Sí/No" : "Texto", p.Value));
        }
    }

    public class HostCommandManager : ICommandManager
    {
        public List<HostCommandTab> Tabs { get; } = new List<HostCommandTab>();

        public HostCommandTab AddCommandTab(int documentType, string title)
        {
            var tab = new HostCommandTab(documentType, title);
            Tabs.Add(tab);
            return tab;
        }

        public CommandTab GetCommandTab(int documentType, string title)
        {
            return Tabs.FirstOrDefault(t => t.DocumentType == documentType && t.Name == title);
        }

        public bool RemoveCommandTab(CommandTab tab) => Tabs.Remove(tab as HostCommandTab);
    }

    public class HostCommandTab : CommandTab
    {
        public int DocumentType { get; }
        public string Name { get; }
        public List<(string Name, Action Click)> Commands { get; } = new List<(string, Action)>();

        public HostCommandTab(int documentType, string name) { DocumentType = documentType; Name = name; }

        public void AddCommand(string name, Action click) => Commands.Add((name, click));
    }
}
