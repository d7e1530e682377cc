// Stand-in for the host's render contents (Rhino.Render.RenderContent and its registry, RenderContentType,
// RenderContentCollection, CustomRenderContentAttribute, content styles and kinds). A content holds fields, child
// contents in named slots, user-interface sections and a document; content types are registered from plug-in
// assemblies and created by their type id.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino.Render.Fields;
using Rhino.UI.Controls;

namespace Rhino.Render
{
    public enum RenderContentKind { None = 0, Material = 1, Environment = 2, Texture = 4 }

    [Flags]
    public enum RenderContentStyles
    {
        None = 0, TextureSummary = 1, QuickPreview = 2, PreviewCache = 4, ProgressivePreview = 8,
        LocalTextureMapping = 16, GraphDisplay = 32, Adjustment = 64, Fields = 128, DynamicFields = 256, TextureSynthesis = 512,
    }

    public enum DynamicIconUsage { General, TreeControl, SubnodeControl, ContentControl }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CustomRenderContentAttribute : Attribute
    {
        public CustomRenderContentAttribute() { }
        public CustomRenderContentAttribute(string renderEngineGuid, bool imageBased, string category, bool isElevated, bool isBuiltIn, bool isPrivate)
        {
            RenderEngineId = string.IsNullOrEmpty(renderEngineGuid) ? Guid.Empty : new Guid(renderEngineGuid);
            ImageBased = imageBased; Category = category; IsElevated = isElevated; IsBuiltIn = isBuiltIn; IsPrivate = isPrivate;
        }
        public Guid RenderEngineId { get; }
        public bool ImageBased { get; set; }
        public string Category { get; set; } = "General";
        public bool IsElevated { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsHdrCapable { get; set; }
        public bool IsLinear { get; set; }
        public bool IsNormalMap { get; set; }
    }

    public abstract class RenderContent : IDisposable
    {
        public enum ChangeContexts { UI = 0, Drop = 1, Program = 2, Ignore = 3, Tree = 4, Undo = 5, FieldInit = 6, Serialize = 7, RealTimeUI = 8 }

        [Flags]
        public enum ShowContentChooserFlags { None = 0, HideNewTab = 1, HideExistingTab = 2, MultipleSelection = 4 }

        // ---- content-type registry ----
        static readonly Dictionary<Guid, Type> s_types = new Dictionary<Guid, Type>();
        static readonly Dictionary<Guid, Guid> s_typePlugIns = new Dictionary<Guid, Guid>();
        static long s_serial;

        /// <summary>Registers every public, non-abstract RenderContent type of the assembly; returns the registered types.</summary>
        public static Type[] RegisterContent(Assembly assembly, Guid pluginId)
        {
            if (assembly == null) return null;
            Type[] all;
            try { all = assembly.GetExportedTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
            var types = all.Where(t => t.IsClass && !t.IsAbstract && typeof(RenderContent).IsAssignableFrom(t)
                                       && t.GetConstructor(Type.EmptyTypes) != null).ToArray();
            lock (s_types)
                foreach (var t in types) { s_types[t.GUID] = t; s_typePlugIns[t.GUID] = pluginId; }
            // the host readies each registered class (its static constructor runs now, not at its first use)
            foreach (var t in types) System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            return types;
        }

        /// <summary>The registered content types (host side).</summary>
        public static Type[] RegisteredTypes { get { lock (s_types) return s_types.Values.ToArray(); } }

        internal static RenderContent NewFromType(Guid typeId)
        {
            Type t;
            lock (s_types) if (!s_types.TryGetValue(typeId, out t)) return null;
            return (RenderContent)Activator.CreateInstance(t);
        }

        /// <summary>
        /// The flags are ignored and no chooser is ever shown, so an empty or unregistered type id
        /// just gives null. RhinoCommon shows its content chooser, as the flags set it up, when the
        /// type id is empty.
        /// </summary>
        public static RenderContent Create(Guid type, ShowContentChooserFlags flags, RhinoDoc doc)
        {
            var rc = NewFromType(type);
            if (rc == null) return null;
            rc.Name = rc.TypeName; // a new content is named after its type
            if (doc != null) AddToDocument(rc, doc);
            return rc;
        }

        public static RenderContent Create(Guid type, RenderContent parent, string childSlotName, ShowContentChooserFlags flags, RhinoDoc doc)
        {
            var rc = NewFromType(type);
            if (rc == null) return null;
            if (parent != null) parent.SetChild(rc, childSlotName);
            else if (doc != null) AddToDocument(rc, doc);
            return rc;
        }

        internal static bool AddToDocument(RenderContent rc, RhinoDoc doc)
        {
            switch (rc)
            {
                case RenderMaterial m: return doc.RenderMaterials.Add(m);
                case RenderTexture t: return doc.RenderTextures.Add(t);
                case RenderEnvironment e: return doc.RenderEnvironments.Add(e);
            }
            return false;
        }

        /// <summary>Finds a content (top level or child) with this instance id in the document's content tables.</summary>
        public static RenderContent FromId(RhinoDoc doc, Guid id)
        {
            if (doc == null) return null;
            IEnumerable<RenderContent> tops = doc.RenderMaterials.Cast<RenderContent>()
                .Concat(doc.RenderTextures.Cast<RenderContent>()).Concat(doc.RenderEnvironments.Cast<RenderContent>());
            foreach (var top in tops)
            {
                var found = top.FindInTree(id);
                if (found != null) return found;
            }
            return null;
        }

        RenderContent FindInTree(Guid id)
        {
            if (Id == id) return this;
            foreach (var c in _children.Values) { var f = c.FindInTree(id); if (f != null) return f; }
            return null;
        }

        // ---- instance ----
        readonly Dictionary<string, RenderContent> _children = new Dictionary<string, RenderContent>();
        readonly List<string> _childOrder = new List<string>();
        readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();
        readonly List<ICollapsibleSection> _sections = new List<ICollapsibleSection>();
        RhinoDoc _doc;
        int _changeDepth;
        IntPtr _pointer;

        protected RenderContent()
        {
            _pointer = new IntPtr(System.Threading.Interlocked.Increment(ref s_serial));
            Fields = new FieldDictionary();
            var attr = GetType().GetCustomAttribute<CustomRenderContentAttribute>();
            Styles = RenderContentStyles.QuickPreview;
            _attr = attr;
        }

        readonly CustomRenderContentAttribute _attr;
        internal CustomRenderContentAttribute ContentAttribute => _attr;

        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public Guid TypeId => GetType().GUID;
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Tags { get; set; } = string.Empty;
        public Guid GroupId { get; private set; } = Guid.Empty;
        public FieldDictionary Fields { get; }
        public RenderContentStyles Styles { get; private set; }
        public bool IsDefaultInstance { get; internal set; }
        public bool CanBeEdited => _pointer != IntPtr.Zero;
        public IntPtr CppPointer => _pointer;
        public string Category => _attr?.Category ?? "General";

        /// <summary>The content's kind as a word: "material", "texture" or "environment".</summary>
        public string Kind => this is RenderMaterial ? "material" : this is RenderTexture ? "texture" : this is RenderEnvironment ? "environment" : string.Empty;

        public RenderContent Parent { get; private set; }
        public string ChildSlotName { get; private set; } = string.Empty;
        public RenderContent TopLevelParent { get { var p = this; while (p.Parent != null) p = p.Parent; return p; } }
        public RhinoDoc Document { get => TopLevelParent._doc; internal set => _doc = value; }

        public RenderContent FirstChild => _childOrder.Count == 0 ? null : _children[_childOrder[0]];
        public RenderContent NextSibling
        {
            get
            {
                if (Parent == null) return null;
                int i = Parent._childOrder.IndexOf(ChildSlotName);
                return i >= 0 && i + 1 < Parent._childOrder.Count ? Parent._children[Parent._childOrder[i + 1]] : null;
            }
        }

        public void ModifyRenderContentStyles(RenderContentStyles stylesToAdd, RenderContentStyles stylesToRemove)
        {
            Styles = (Styles | stylesToAdd) & ~stylesToRemove;
        }

        // ---- children ----
        public bool SetChild(RenderContent renderContent, string childSlotName)
        {
            if (string.IsNullOrEmpty(childSlotName)) return false;
            if (_children.TryGetValue(childSlotName, out var old))
            {
                old.Parent = null; old.ChildSlotName = string.Empty;
                _children.Remove(childSlotName); _childOrder.Remove(childSlotName);
            }
            // In this stub a null child only empties the slot and still returns true, and a child
            // that already has a parent is taken out of its old slot and moved here. RhinoCommon's
            // SetChild instead fails for a null child or for one that is already a child of a
            // content.
            if (renderContent == null) return true;
            if (renderContent.Parent != null) renderContent.Parent.DeleteChild(renderContent.ChildSlotName, ChangeContexts.Program);
            renderContent.Parent = this;
            renderContent.ChildSlotName = childSlotName;
            _children[childSlotName] = renderContent;
            _childOrder.Add(childSlotName);
            return true;
        }

        public RenderContent FindChild(string childSlotName) =>
            childSlotName != null && _children.TryGetValue(childSlotName, out var c) ? c : null;

        public bool DeleteChild(string childSlotName, ChangeContexts changeContext)
        {
            if (childSlotName == null || !_children.ContainsKey(childSlotName)) return false;
            return SetChild(null, childSlotName);
        }

        /// <summary>Whether the child in the slot is used: a child is there and the slot's "{slot}-on" field is not false.</summary>
        public bool ChildSlotOn(string childSlotName) =>
            FindChild(childSlotName) != null && (!Fields.TryGetValue(childSlotName + "-on", out bool on) || on);

        /// <summary>The slot's amount in percent: the "{slot}-amount" field, 100 when there is none.</summary>
        public double ChildSlotAmount(string childSlotName) =>
            Fields.TryGetValue(childSlotName + "-amount", out double a) ? a : 100.0;

        public virtual object GetChildSlotParameter(string childSlotName, string parameterName) =>
            _parameters.TryGetValue(childSlotName + "/" + parameterName, out var v) ? v : null;

        // ---- parameters ----
        public virtual bool SetParameter(string parameterName, object value)
        {
            if (string.IsNullOrEmpty(parameterName)) return false;
            if (Fields.ContainsField(parameterName)) Fields.SetValue(parameterName, value);
            else _parameters[parameterName] = value;
            return true;
        }

        public virtual object GetParameter(string parameterName)
        {
            var f = Fields.GetField(parameterName);
            if (f != null) return f.Value;
            return _parameters.TryGetValue(parameterName, out var v) ? v : null;
        }

        // ---- changes ----
        public bool BeginChange(ChangeContexts changeContext) { _changeDepth++; return true; }
        /// <summary>
        /// Nested changes are only counted here, and no change notification is sent when the
        /// outermost EndChange brings the depth back to 0. The host marks the content as changed
        /// and updates its user interface at that point.
        /// </summary>
        public bool EndChange() { if (_changeDepth == 0) return false; _changeDepth--; return true; }
        public bool IsChanging => _changeDepth > 0;

        /// <summary>A hash of the content's type, fields and children (not its name or id).</summary>
        public uint RenderHash => ComputeHash(true);

        internal uint ComputeHash(bool withLocalMapping)
        {
            unchecked
            {
                uint h = 2166136261;
                void Mix(string s) { foreach (char ch in s ?? string.Empty) { h ^= ch; h *= 16777619; } h ^= 0xff; h *= 16777619; }
                Mix(TypeId.ToString());
                foreach (var f in Fields)
                {
                    if (!withLocalMapping && f.Name.StartsWith("rdk-texture-", StringComparison.Ordinal)) continue;
                    Mix(f.Name); Mix(ValueText(f.Value));
                }
                if (withLocalMapping) foreach (var kv in _parameters.OrderBy(x => x.Key, StringComparer.Ordinal)) { Mix(kv.Key); Mix(ValueText(kv.Value)); }
                foreach (var slot in _childOrder) { Mix(slot); Mix(_children[slot].ComputeHash(withLocalMapping).ToString(CultureInfo.InvariantCulture)); }
                return h;
            }
        }

        static string ValueText(object v) =>
            v is IFormattable fm ? fm.ToString(null, CultureInfo.InvariantCulture) :
            v is byte[] b ? Convert.ToBase64String(b) : v?.ToString() ?? string.Empty;

        /// <summary>The content as XML: its fields as &lt;parameters&gt; and its children.</summary>
        public string Xml
        {
            get
            {
                var sb = new StringBuilder();
                WriteXml(sb);
                return sb.ToString();
            }
        }

        void WriteXml(StringBuilder sb)
        {
            string Esc(string s) => System.Security.SecurityElement.Escape(s ?? string.Empty);
            sb.Append($"<content type-id=\"{TypeId}\" instance-id=\"{Id}\" name=\"{Esc(Name)}\" kind=\"{Kind}\"><parameters>");
            foreach (var f in Fields) sb.Append($"<{f.Name} type=\"{f.Value?.GetType().Name}\">{Esc(ValueText(f.Value))}</{f.Name}>");
            sb.Append("</parameters>");
            foreach (var slot in _childOrder) { sb.Append($"<child slot=\"{Esc(slot)}\">"); _children[slot].WriteXml(sb); sb.Append("</child>"); }
            sb.Append("</content>");
        }

        // ---- copies ----
        public RenderContent MakeCopy()
        {
            var copy = NewFromType(TypeId) ?? (RenderContent)Activator.CreateInstance(GetType());
            CopyInto(copy);
            return copy;
        }

        void CopyInto(RenderContent copy)
        {
            copy.Name = Name; copy.Notes = Notes; copy.Tags = Tags; copy.Styles = Styles;
            foreach (var f in Fields.ToList())
            {
                if (copy.Fields.ContainsField(f.Name)) copy.Fields.SetValue(f.Name, f.Value);
                else copy.Fields.AddObject(f.Name, f.Value, f.Prompt);
            }
            foreach (var kv in _parameters) copy._parameters[kv.Key] = kv.Value;
            foreach (var slot in _childOrder) copy.SetChild(_children[slot].MakeCopy(), slot);
        }

        /// <summary>A copy that belongs to the same instance group as this content.</summary>
        public RenderContent MakeGroupInstance()
        {
            if (GroupId == Guid.Empty) GroupId = Guid.NewGuid();
            var copy = MakeCopy();
            copy.GroupId = GroupId;
            return copy;
        }

        /// <summary>Puts newContent where this content is: in its parent's slot or in its document's table.</summary>
        public bool Replace(RenderContent newContent)
        {
            if (newContent == null || newContent == this) return false;
            if (Parent != null) return Parent.SetChild(newContent, ChildSlotName);
            var doc = _doc;
            if (doc == null) return false;
            newContent.Id = Id;
            switch (this)
            {
                case RenderMaterial m: doc.RenderMaterials.Remove(m); break;
                case RenderTexture t: doc.RenderTextures.Remove(t); break;
                case RenderEnvironment e: doc.RenderEnvironments.Remove(e); break;
            }
            return AddToDocument(newContent, doc);
        }

        // ---- editor (headless: nothing is shown) ----
        /// <summary>Opens the content in the host's editor; true when the content is in a document.</summary>
        public bool OpenInEditor()
        {
            if (Document == null) return false;
            OpenedInEditor = true;
            return true;
        }
        public bool OpenedInEditor { get; private set; }

        /// <summary>The modal editor answers "cancel": no edited copy.</summary>
        public RenderContent Edit() => null;

        // ---- user interface ----
        protected virtual void OnAddUserInterfaceSections() { }

        public bool AddUserInterfaceSection(ICollapsibleSection section)
        {
            if (section == null) return false;
            _sections.Add(section);
            return true;
        }

        public bool AddAutomaticUserInterfaceSection(string caption, int id)
        {
            _sections.Add(new AutomaticSection(caption, id, this));
            return true;
        }

        /// <summary>Host side: asks the content for its sections (as the content editor does) and returns them.</summary>
        public IReadOnlyList<ICollapsibleSection> CreateUserInterfaceSections()
        {
            _sections.Clear();
            OnAddUserInterfaceSections();
            return _sections.ToArray();
        }

        sealed class AutomaticSection : EtoCollapsibleSection
        {
            readonly string _caption;
            public AutomaticSection(string caption, int id, RenderContent owner) { _caption = caption; SectionId = id; Owner = owner; }
            public int SectionId { get; }
            public RenderContent Owner { get; }
            public override Rhino.UI.LocalizeStringPair Caption => new Rhino.UI.LocalizeStringPair(_caption, _caption);
            public override int SectionHeight => 0;
        }

        // ---- icons and files ----
        public virtual bool Icon(Size size, out Bitmap bitmap) { bitmap = null; return false; }
        public virtual bool DynamicIcon(Size size, out Bitmap bitmap, DynamicIconUsage usage) { bitmap = null; return false; }
        public virtual bool VirtualIcon(Size size, out Bitmap bitmap) { bitmap = null; return false; }
        public virtual IEnumerable<string> FilesToEmbed => Enumerable.Empty<string>();
        public virtual bool IsCompatible(Guid renderEngineId) => true;

        // ---- disposal ----
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { _pointer = IntPtr.Zero; }
    }

    public static class RenderContentType
    {
        /// <summary>A new, free-standing content of a registered type; null for an unknown type.</summary>
        public static RenderContent NewContentFromTypeId(Guid typeId) => RenderContent.NewFromType(typeId);
        public static RenderContent NewContentFromTypeId(Guid typeId, RhinoDoc doc) => RenderContent.NewFromType(typeId);
    }

    public class RenderContentCollection : IEnumerable<object>, IDisposable
    {
        readonly List<RenderContent> _items = new List<RenderContent>();
        public void Clear() => _items.Clear();
        public int Count() => _items.Count;
        public void Add(RenderContentCollection collection) { if (collection != null) _items.AddRange(collection._items); }
        public void Append(RenderContent content) { if (content != null) _items.Add(content); }
        public void Dispose() { }
        public IEnumerator<object> GetEnumerator() => _items.Cast<object>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Type ids of the host's own material kinds, as the plug-in compares them.</summary>
    public static class ContentUuids
    {
        public static Guid BasicMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097AB");
        public static Guid PlasticMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097AC");
        public static Guid MetalMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097AD");
        public static Guid GlassMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097AE");
        public static Guid GemMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097AF");
        public static Guid PaintMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097B0");
        public static Guid PlasterMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097B1");
        public static Guid PictureMaterialType { get; } = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097B2");
    }
}

