/*
 * A Rhino render material that stands for a Bella "refMaterial" node, which points either at a
 * material node in the document's Bella scene or at a file described by its dir, file and ext
 * fields. The static constructor registers the type and parses its definition into a private
 * prototype scene, and each instance borrows the one prototype node from that scene to build its
 * UI rows. Each instance subscribes a SceneObserver to the document scene, so a rename of the
 * referenced node rewrites the material name and removal of that node clears the reference. UI
 * edits go through ApplyChange, which wraps field writes for the selected contents in
 * BeginChange/EndChange. Scene-driven refreshes pass through a UITimer debounce first.
 */
namespace bella_rhino
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using Rhino;
    using Rhino.UI;
    using Rhino.DocObjects;
    using Rhino.Geometry;
    using Rhino.UI.Controls;
    using Rhino.Render;

    using Eto.Drawing;
    using Eto.Forms;

    using bella;

    /// <summary>
    /// The Guid attribute gives this content type its identity, and the attribute below lists it
    /// under the "Bella Materials" category.
    /// </summary>
    [Guid("2A347605-3E88-4CF3-BBD0-D7CD32EFDDFF")]
    [CustomRenderContent("", false, "General", false, false, false,
                         Category = "Bella Materials", IsPrivate = false, IsElevated = true)]
    public class BellaRefMaterial : RenderMaterial, IContent
    {
        /// <summary>
        /// The prototype scene only ever holds the parsed definitions and the single prototype
        /// node, and it is separate from any document scene. Its events and undo are turned off in
        /// the static constructor before anything is parsed into it.
        /// </summary>
        static readonly Scene _protoScene = new Scene();
        /// <summary>
        /// Guards _protoScene and s_sharedProto. The static constructor takes it, and so does every
        /// instance constructor.
        /// </summary>
        static readonly object _protoSync = new object();
        /// <summary>
        /// Instance alias of s_sharedProto. Every instance reads the same prototype Node for its
        /// TypeName and UI rows and never writes to it.
        /// </summary>
        private Node _proto = null;
        private static Node s_sharedProto = null;

        /// <summary>
        /// Pixel size requested for the node icons shown in the node picker's context menu.
        /// </summary>
        private const int s_menuItemImageSize = 32;

        /// <summary>
        /// This one type name is used to register the content type, as the definition key inside
        /// parseDefs, and to create the prototype node, so all three stay in step.
        /// </summary>
        private static string s_nodeType { get { return "refMaterial"; } }
        private static Type s_contentType { get { return typeof(BellaRefMaterial); } }

        public Type ContentType { get { return s_contentType; } }

        /// <summary>
        /// The UITimer interval, in seconds, used by ApplyChangeDelayed. A change that arrives
        /// within 0.1 s of the previous one restarts the wait.
        /// </summary>
        static readonly double UpdateInterval = 0.1;
        /// <summary>
        /// IgnoreNode uses these types to keep global, state and refMaterial nodes and definitions
        /// out of the node picker menus.
        /// </summary>
        internal static readonly StringVector IgnoredNodeTypes = new StringVector { "global", "state", "refMaterial" };

        /// <summary>
        /// Raised by the InputChanged handler after the referenced node's name changes and the
        /// material name has been rewritten.
        /// </summary>
        public EventHandler NodeNameUpdated = null;
        internal RefMaterialSection _section = null;
        /// <summary>
        /// The display name last written into the material name. UpdateName searches for it in
        /// brackets so it can swap in the new name.
        /// </summary>
        internal string _prevDisplayName = string.Empty;
        /// <summary>
        /// Holds a strong reference to every section created in OnAddUserInterfaceSections, in all
        /// instances.
        /// </summary>
        private static List<RefMaterialSection> _sectionsToKeepAlive = new List<RefMaterialSection>();


        /// <summary>
        /// This first Scene is replaced in the constructor by the document's scene. All node
        /// lookups, menus and node creation use that document scene.
        /// </summary>
        private Scene _gScene = new Scene();
        /// <summary>
        /// Each instance has its own observer. It is subscribed in the constructor and unsubscribed
        /// in Dispose.
        /// </summary>
        private SceneObserver _sceneObserver = new SceneObserver();

        /// <summary>
        /// The pending debounce timer. It is null when no delayed change is waiting.
        /// </summary>
        private UITimer _updateTimer = null;

        /// <summary>
        /// Observer, timer and UI callbacks can still fire after disposal, so each of them checks
        /// this flag and returns early when it is set.
        /// </summary>
        private bool _disposed = false;


        /// <summary>
        /// Runs once per process. It registers the type name, then parses the definitions under the
        /// lock. These declare an abstract "node" base with name, _libID and _libPrefix inputs, and
        /// an abstract "inputPath". The refMaterial type builds on inputPath and adds node, dir,
        /// file, ext and previews inputs. ext defaults to ".bsa" and is limited to .bsa, .bsx and
        /// .bsz. The braces are doubled because the JSON sits inside an interpolated string.
        /// </summary>
        static BellaRefMaterial()
        {
            Types.Register(s_nodeType, s_contentType);
            lock (_protoSync)
            {
                _protoScene.disableEvents();
                _protoScene.disableUndo();
                _protoScene.parseDefs($@"
        {{
            ""node"": {{
                ""abstract"": true,
                ""inputs"": {{ ""name"": {{ ""type"": ""string"" }},
                ""_libID"": {{ ""type"": ""string"" }},
                ""_libPrefix"": {{ ""type"": ""string"" }} }}
            }},
            ""inputPath"": {{
                ""abstract"": true
            }},
            ""{s_nodeType}"": {{
                ""bases"": [ ""inputPath"" ],
                ""inputs"": {{
                    ""node"": {{
                        ""type"": ""node"",
                        ""accepts"": [ ""material"" ],
                        ""help"": {{ ""en"": ""A material node to reference. Takes precedence over path-based reference."" }}
                    }},
                    ""dir"":  {{ ""type"": ""string"" }},
                    ""file"": {{ ""type"": ""string"" }},
                    ""ext"":  {{
                        ""type"": ""string"",
                        ""value"": "".bsa"",
                        ""enum"": {{ ""values"": [ "".bsa"", "".bsx"", "".bsz"" ] }},
                        ""help"": {{ ""en"": ""The path to a bsa/bsx/bsz file."" }}
                    }},
                    ""previews"": {{
                        ""type"": ""bool"",
                        ""value"": false,
                        ""help"": {{ ""en"": ""Enable or disable previews for this material."" }}
                    }}
                }},
                ""help"": {{
                    ""en"": ""A material node that can reference another material node, or a bella file.""
                }},
                ""layout"": [
                    {{
                        ""header"": {{ ""en"": ""Reference"" }},
                        ""layout"": [
                            ""node"",
                            ""dir"",
                            ""file"",
                            ""ext"",
                            ""previews""
                        ]
                    }}
                ]
            }}
        }}");
            }
        }


        /// <summary>
        /// Binds the instance to the document's scene before anything else so that GetNode, the
        /// menus and the observer all see the same scene. It then shares the prototype, sets the
        /// content styles and declares the fields.
        /// </summary>
        public BellaRefMaterial()
        {
            _gScene = PlugIn.GetScene(base.Document);
            _gScene.subscribe(_sceneObserver);
            // Reacts only when the changed input affects a node name and belongs to the node whose
            // id is in the "node" field. For example, renaming the referenced node from "Gold" to
            // "Brass" turns the material name "ref [Gold]" into "ref [Brass]".
            _sceneObserver.InputChanged +=
            (s, input) =>
            {
                if (_disposed)
                    return;

                if (util.AffectsNodeName(input) && input.node().id() == GetNodeID())
                {
                    UpdateName(_prevDisplayName, input.node().displayName());
                    NodeNameUpdated?.Invoke(this, EventArgs.Empty);
                }
            };
            // When the referenced node is deleted from the scene, SetNode(Node.Empty) overwrites
            // the id and deps, clears the stored node info and updates the name.
            _sceneObserver.NodeRemoved +=
            (s, n) =>
            {
                if (GetNode() == n) SetNode(Node.Empty);
            };

            // The prototype scene is shared by every instance, so it is cleared under the lock
            // before the single prototype node is made, and that node is shared by all instances.
            lock (_protoSync)
            {
                if (s_sharedProto == null)
                {
                    _protoScene?.clearNodes();
                    s_sharedProto = _protoScene?.createNode(s_nodeType);
                }
                _proto = s_sharedProto;
            }

            // The first argument holds the styles to add: quick and progressive previews plus
            // field-driven UI. The second holds the styles to remove, including the preview cache
            // and texture summary.
            base.ModifyRenderContentStyles(
                RenderContentStyles.QuickPreview | RenderContentStyles.ProgressivePreview
                | RenderContentStyles.Fields | RenderContentStyles.DynamicFields,
                RenderContentStyles.TextureSummary | RenderContentStyles.PreviewCache
                | RenderContentStyles.LocalTextureMapping | RenderContentStyles.GraphDisplay
                | RenderContentStyles.Adjustment);
            // Must follow the style changes. Every getter and setter below relies on the fields
            // declared here.
            InitFields();
        }

        /// <summary>
        /// The flag is set first so that late callbacks bail out. Only a managed dispose stops the
        /// timer and unsubscribes the observer, from the scene that PlugIn.GetScene returns for
        /// Doc. base.Dispose runs on every call, and any exception it throws is logged instead of
        /// propagating.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;

                if (disposing)
                {
                    _updateTimer?.Stop();
                    var scene = PlugIn.GetScene(Doc);
                    scene?.unsubscribe(_sceneObserver);
                }
            }

            try
            {
                base.Dispose(disposing);
            }
            catch (System.Exception e)
            {
                Log.ReportRhinoSdkError($"Unhandled exception in RenderContent.Dispose(bool): {e}");
            }
        }

        /// <summary>
        /// Declares every persisted field with its default: empty strings, previews false and
        /// forceUpdate 0. The getters below fall back to empty or false when a read fails.
        /// </summary>
        private void InitFields()
        {
            if (_disposed)
                return;

            Fields.Add("apiVersion", string.Empty);
            Fields.Add("node", string.Empty);
            Fields.Add("nodeBsa", string.Empty);
            Fields.Add("nodeHash", string.Empty);
            Fields.Add("deps", string.Empty);
            Fields.Add("dir", string.Empty);
            Fields.Add("file", string.Empty);
            Fields.Add("ext", string.Empty);
            Fields.Add("previews", false);
            Fields.Add("forceUpdate", 0);
        }

        internal Rhino.RhinoDoc Doc => Document;

        /// <summary>
        /// True only when the plug-in wide MaterialPreviews switch is on and this material's
        /// "previews" field reads as true. A missing field counts as off.
        /// </summary>
        private bool DoPreviews
        {
            get
            {
                bool enabled;
                return (PlugIn.MaterialPreviews
                        && Fields.SafeGet("previews", out enabled)
                        && enabled);
            }
        }

        /// <summary>
        /// setDeps first recomputes the "deps" field from the current node. The refresh is queued
        /// on the UI thread only if the changed input's node is the referenced node, or its id
        /// appears in the "|"-joined deps string. Any exception is swallowed, so a failed check
        /// just leaves the material unchanged.
        /// </summary>
        void ApplyChangeDelayedInternal(bool setDeps, Input input)
        {
            try
            {
                var node = GetNode();

                if (setDeps)
                    SetDeps(node);

                var deps = GetDeps();

                if (node == input.node() || deps.Contains(input.node().id()))
                    util.RunAsyncOnUIThread3(() => ApplyChange(null));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Debounces scene changes. For example, three changes 30 ms apart each stop the previous
        /// timer and start a new one. Only the last one fires, 0.1 s after it arrived, and it uses
        /// that last call's setDeps and input. Nothing is scheduled while disposed or while
        /// DoPreviews is false.
        /// </summary>
        internal void ApplyChangeDelayed(bool setDeps, Input input)
        {
            if (_disposed)
                return;

            if (!DoPreviews)
                return;

            if (_updateTimer != null)
                _updateTimer.Stop();

            _updateTimer = new UITimer((s, e) =>
            {
                if (_disposed)
                {
                    return;
                }

                // The timer stops and clears itself before doing any work, so a later
                // ApplyChangeDelayed call always starts a fresh timer.
                if (_updateTimer != null)
                {
                    _updateTimer.Stop();
                    _updateTimer = null;
                }

                ApplyChangeDelayedInternal(setDeps, input);
            }
            );
            _updateTimer.Interval = UpdateInterval;
            _updateTimer.Start();
        }
        /// <summary>
        /// NodeType, TypeName and TypeDescription all come from the shared prototype. TypeName is
        /// "Bella " plus the prototype's label, and TypeDescription adds " Material". Excludes
        /// returns a new empty list on every call.
        /// </summary>
        public Node Prototype { get { return _proto; } }
        public string NodeType { get { return _proto.type(); } }
        public override string TypeName { get { return "Bella " + Prototype.label(); } }
        public override string TypeDescription { get { return TypeName + " Material"; } }
        public List<string> Excludes { get { return new List<string>(); } }

        /// <summary>
        /// The four IContent UI hooks do nothing. The whole UI for this content is built in
        /// OnAddUserInterfaceSections.
        /// </summary>
        void IContent.PrependCustomUI(IContentUI ui)
        {
        }

        void IContent.AppendCustomUI(IContentUI ui)
        {
        }

        void IContent.AppendChannelUI(IContentUI ui)
        {
        }

        void IContent.UpdateCustomUI(IContentUI ui)
        {
        }

        /// <summary>
        /// A node is hidden when it is abstract, internal, or of any type in IgnoredNodeTypes. Both
        /// picker lists use this filter.
        /// </summary>
        internal static bool IgnoreNode(Node node)
        {
            return node.isAbstract() || node.isInternal() || node.isTypeOf(IgnoredNodeTypes);
        }

        /// <summary>
        /// With a section, the edit covers every content that section reports as selected. Without
        /// one, it covers only this content, and it is skipped if the native pointer is zero or the
        /// content cannot be edited. BeginChange runs on all contents before the action, and
        /// EndChange runs on all of them afterward. Every content gets the same random forceUpdate
        /// value, so each call changes at least one field even when the action is null.
        /// </summary>
        private void ApplyChange(RefMaterialSection ui, Action<List<RenderContent>> a = null)
        {
            var selection = new List<RenderContent>();
            if (null != ui)
                selection = ui.Selection(true);
            else
            {
                if (this?.CppPointer == IntPtr.Zero || !this.CanBeEdited) return;
                selection.Add(this);
            }

            var ctxs = ChangeContexts.Program;
            foreach (var selected in selection)
                selected.BeginChange(ctxs);

            a?.Invoke(selection);

            int forceUpdate = new Random().Next();
            foreach (var material in selection)
                material.Fields.SafeSet("forceUpdate", forceUpdate);

            foreach (var selected in selection)
                selected.EndChange();
        }

        /// <summary>
        /// Resolves the "node" field's id in the document scene. With followRefs, it keeps stepping
        /// through each refMaterial's "node" input until it reaches a node of another type. For
        /// example, ref A → ref B → material C returns C.
        /// </summary>
        internal Node GetNode(bool followRefs = false)
        {
            string id = GetNodeID();
            var node = _gScene.findNode(id);

            if (followRefs)
                for (; node.isTypeOf("refMaterial"); node = node["node"].asNode())
                {
                }

            return node;
        }

        /// <summary>
        /// Returns an empty string when the field cannot be read.
        /// </summary>
        internal string GetNodeID()
        {
            string id;
            return Fields.SafeGet("node", out id) ? id : string.Empty;
        }

        /// <summary>
        /// Deps are stored as node ids joined by "|". A null value or a failed read both give an
        /// empty string.
        /// </summary>
        internal string GetDeps()
        {
            string deps;
            return Fields.SafeGet("deps", out deps) ? (deps ?? string.Empty) : string.Empty;
        }

        internal void SetNodeID(string id)
        {
            Fields.SafeSet("node", id);
        }

        internal void SetDeps(string deps)
        {
            Fields.SafeSet("deps", deps);
        }

        /// <summary>
        /// Stores the ids of node.dependencies() joined by "|". For example, dependencies with ids
        /// "n1" and "n2" are stored as "n1|n2".
        /// </summary>
        internal void SetDeps(Node node)
        {
            Fields.SafeSet("deps", string.Join("|", node.dependencies().Select(x => x.id())));
        }

        /// <summary>
        /// Joins dir with file+ext through fs.Path.join, for example dir "mats", file "gold" and
        /// ext ".bsa" give "mats" joined with "gold.bsa". It returns empty if any of the three
        /// fields cannot be read.
        /// </summary>
        internal string GetRefPath()
        {
            string dir, file, ext;
            if (Fields.SafeGet("dir", out dir)
                && Fields.SafeGet("file", out file)
                && Fields.SafeGet("ext", out ext))
                return fs.Path.join(dir, file + ext);
            else
                return string.Empty;
        }

        /// <summary>
        /// The new name is recorded before the early return, so the next rename still compares
        /// against it. Renaming is skipped on Rhino before version 7 on Windows. The default name
        /// "Bella Ref Material" becomes "ref [Next]", and after that only the bracketed part is
        /// swapped. Both names are shortened to 24 characters, and names matching neither pattern
        /// are left alone. Errors are logged.
        /// </summary>
        internal void UpdateName(string prevDisplayName, string nextDisplayName)
        {
            try
            {
                _prevDisplayName = nextDisplayName;

                if (RhinoApp.Version.Major < 7 && util.OnWindows())
                    return;

                var curName = Name ?? string.Empty;
                var bellaName = "Bella Ref Material";
                var oldBrackets = $"[{prevDisplayName.Shorten(24)}]";

                if (curName.Contains(bellaName))
                    Name = Name.Replace(bellaName, $"ref [{nextDisplayName.Shorten(24)}]");
                else if (curName.Contains(oldBrackets))
                    Name = Name.Replace(oldBrackets, $"[{nextDisplayName.Shorten(24)}]");
            }
            catch (System.Exception e)
            {
                global::bella.bella.logError($"{e}");
            }
        }

        /// <summary>
        /// Convenience overload that passes each node's display name, or null when that node is
        /// null.
        /// </summary>
        internal void UpdateName(Node prev, Node next)
        {
            UpdateName(prev?.displayName(), next?.displayName());
        }

        /// <summary>
        /// The old display name is captured before the id changes. The id and deps are written in
        /// one change. nodeBsa and nodeHash are cleared because they described the previous node.
        /// The name is updated last, once the new id is in place.
        /// </summary>
        internal void SetNode(Node node)
        {
            var prev = GetNode();
            _prevDisplayName = prev.displayName();

            BeginChange(ChangeContexts.Program);
            SetNodeID(node.id());
            SetDeps(node);

            Fields.SafeSet("nodeBsa", string.Empty);
            Fields.SafeSet("nodeHash", string.Empty);
            EndChange();

            UpdateName(prev, node);
        }

        /// <summary>
        /// Reads the per-material previews field and treats a failed read as false.
        /// </summary>
        internal bool GetPreviews()
        {
            bool previews;
            return Fields.SafeGet("previews", out previews) ? previews : false;
        }

        internal void SetPreviews(bool on)
        {
            BeginChange(ChangeContexts.Program);
            Fields.SafeSet("previews", on);
            EndChange();
        }

        internal void TogglePreviews()
        {
            SetPreviews(!GetPreviews());
        }


        /// <summary>
        /// Stores a compact serialization of the referenced node. Newlines are removed and runs of
        /// spaces are collapsed by repeated replacement, for example four spaces become two and
        /// then one. The hash excludes the "name" input, so renaming the node leaves the hash
        /// unchanged. The writes use ChangeContexts.Ignore, and an empty node clears both fields
        /// instead.
        /// </summary>
        internal void StoreNodeInfo()
        {
            var node = GetNode();
            if (node)
            {
                var exclude = new StringVector { "name" };
                var bsaInfo = node.serialize().Replace("\n", "");
                while (bsaInfo.Contains("  "))
                    bsaInfo = bsaInfo.Replace("  ", " ");

                BeginChange(ChangeContexts.Ignore);
                Fields.SafeSet("nodeBsa", bsaInfo);
                Fields.SafeSet("nodeHash", node.hash(exclude).ToString());
                EndChange();
            }
            else
            {
                ClearNodeInfo();
            }
        }

        /// <summary>
        /// Empties the stored serialization and hash under ChangeContexts.Ignore.
        /// </summary>
        internal void ClearNodeInfo()
        {
            BeginChange(ChangeContexts.Ignore);
            Fields.SafeSet("nodeBsa", string.Empty);
            Fields.SafeSet("nodeHash", string.Empty);
            EndChange();
        }

        /// <summary>
        /// Builds one "Attributes" section with three rows bound to the prototype's node, ext and
        /// previews inputs. Each handler writes its result to every selected content through
        /// ApplyChange.
        /// </summary>
        protected override void OnAddUserInterfaceSections()
        {
            if (_disposed)
                return;

            _section = new RefMaterialSection(this, "Attributes", ui =>
            {
                ui.AddInputUI(_proto["node"],
                    attrUI => // lbutton
                    {
                        if (_disposed)
                            return;

                        // The first selected content's node id is dropped from the list of
                        // existing nodes, so the material it already references is not offered
                        // again.
                        RenderContent selected = ui.Selection(false).FirstOrDefault();
                        string nodeID = string.Empty;
                        if (selected == null || !selected.Fields.SafeGet("node", out nodeID))
                            nodeID = string.Empty;

                        // defs holds the concrete material definitions sorted by type name, and
                        // nodes holds the existing material nodes sorted by display name. Both
                        // exclude ignored types, so refMaterial entries never appear.
                        var defs = _gScene.defs()
                            .Where(x => !IgnoreNode(x) && x.isTypeOf("material"))
                            .OrderBy(x => x.type())
                            .ToList();
                        var nodes = _gScene.nodes("material")
                            .Where(x => x.id() != nodeID && !IgnoreNode(x))
                            .OrderBy(x => x.displayName())
                            .ToList();

                        var contextMenu = new ContextMenu();

                        // Each command creates a new node of its type in the document scene, links
                        // it to the row, updates this content's deps, and then points every
                        // selected ref material at the new node. Because each item is inserted at
                        // index 0, a sorted list A, B, C shows up as C, B, A.
                        void addItemsTo(MenuItemCollection items)
                        {
                            foreach (var type in defs)
                            {
                                Command command = new Command((s, e) =>
                                {
                                    var node = _gScene.createNode(type.type());
                                    attrUI.LinkTo(node);
                                    SetDeps(node);
                                    ApplyChange(ui, (sel) =>
                                    {
                                        foreach (var selected in sel)
                                        {
                                            var material = selected as BellaRefMaterial;
                                            if (material != null)
                                            {
                                                var prev = material.GetNode();
                                                selected.Fields.SafeSet("node", node.id());
                                                material.UpdateName(prev, node);
                                            }
                                        }
                                    });
                                })
                                {
                                    MenuText = type.label(),
                                    Image = Images.GetImageForNode(type, s_menuItemImageSize)
                                };
                                items.Add(command, 0);
                            }
                        }
                        // Same flow as addItemsTo but links an existing node. If the node tests
                        // false, the "node" field is removed instead of set. Insertion at index 0
                        // also reverses the display-name order here.
                        void addNodesTo(MenuItemCollection items)
                        {
                            foreach (var node in nodes)
                            {
                                Command command = new Command((s, e) =>
                                {
                                    attrUI.LinkTo(node);
                                    SetDeps(node);
                                    ApplyChange(ui, (sel) =>
                                    {
                                        foreach (var selected in sel)
                                        {
                                            var material = selected as BellaRefMaterial;
                                            if (material != null)
                                            {
                                                var prev = material.GetNode();
                                                if (node)
                                                    selected.Fields.SafeSet("node", node.id());
                                                else
                                                    selected.Fields.SafeRemoveField("node");
                                                material.UpdateName(prev, node);
                                            }
                                        }
                                    });
                                })
                                {
                                    MenuText = node.displayName(),
                                    Image = Images.GetImageForNode(node, s_menuItemImageSize)
                                };
                                items.Add(command, 0);
                            }
                        }

                        // Create submenu holds new mtl types
                        if (nodes.Count > 0)
                        {
                            // have to get the sub-items BEFORE showing the context menu
                            var createSub = contextMenu.Items.GetSubmenu("Create", 0, true, true);

                            addItemsTo(createSub.Items);
                            // Existing nodes go at the top level and new types go under "Create".
                            // When no existing nodes are available, the types go directly at the
                            // top level instead.
                            addNodesTo(contextMenu.Items);
                        }
                        else
                        {
                            addItemsTo(contextMenu.Items);
                        }

                        if (contextMenu.Items.Count == 0) // just a precaution
                            contextMenu.Items.Add(new Command { MenuText = "(none)" }, 0);

                        contextMenu.Show();
                    },
                    attrUI => // rbutton
                    {
                        if (_disposed)
                            return;

                        // Applies whatever node the row's input currently holds to every selected
                        // ref material. An empty node removes the "node" field so the reference is
                        // cleared.
                        var node = attrUI.Input.asNode();
                        attrUI.LinkTo(node);
                        SetDeps(node);

                        ApplyChange(ui, (sel) =>
                        {
                            foreach (var selected in sel)
                            {
                                var material = selected as BellaRefMaterial;
                                if (material != null)
                                {
                                    var prev = material.GetNode();
                                    if (node)
                                        selected.Fields.SafeSet("node", node.id());
                                    else
                                        selected.Fields.SafeRemoveField("node");
                                    material.UpdateName(prev, node);
                                }
                            }
                        });
                    },
                    null); // chandle
                // The ext row's left button and change handler behave the same way. A non-blank
                // path is split by fs.Path into dir, file and ext, which GetRefPath and
                // FilesToEmbed later rejoin. Blank text removes all three fields.
                ui.AddInputUI(_proto["ext"],
                    attrUI => // lbutton
                    {
                        if (_disposed)
                            return;

                        if (attrUI.Ctrl is UI.TextBox ctrl)
                        {
                            string path = ctrl.Text;
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                string dir  = fs.Path.dir(path, false);
                                string file = fs.Path.file(path, false, false);
                                string ext  = fs.Path.ext(path, true);

                                ApplyChange(ui, (sel) =>
                                {
                                    foreach (var selected in sel)
                                    {
                                        selected.Fields.SafeSet("dir", dir);
                                        selected.Fields.SafeSet("file", file);
                                        selected.Fields.SafeSet("ext", ext);
                                    }
                                });
                            }
                            else
                            {
                                ApplyChange(ui, (sel) =>
                                {
                                    foreach (var selected in sel)
                                    {
                                        selected.Fields.SafeRemoveField("dir");
                                        selected.Fields.SafeRemoveField("file");
                                        selected.Fields.SafeRemoveField("ext");
                                    }
                                });
                            }
                        }
                    },
                    null, // rbutton
                    attrUI => // chandle
                    {
                        if (_disposed)
                            return;

                        if (attrUI.Ctrl is UI.TextBox ctrl)
                        {
                            string path = ctrl.Text;
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                string dir  = fs.Path.dir(path, false);
                                string file = fs.Path.file(path, false, false);
                                string ext  = fs.Path.ext(path, true);

                                ApplyChange(ui, (sel) =>
                                {
                                    foreach (var selected in sel)
                                    {
                                        selected.Fields.SafeSet("dir", dir);
                                        selected.Fields.SafeSet("file", file);
                                        selected.Fields.SafeSet("ext", ext);
                                    }
                                });
                            }
                            else
                            {
                                ApplyChange(ui, (sel) =>
                                {
                                    foreach (var selected in sel)
                                    {
                                        selected.Fields.SafeRemoveField("dir");
                                        selected.Fields.SafeRemoveField("file");
                                        selected.Fields.SafeRemoveField("ext");
                                    }
                                });
                            }
                        }
                    });
                // A checked box writes true. An unchecked box removes the field, so GetPreviews
                // and DoPreviews read it as false.
                ui.AddInputUI(_proto["previews"],
                    null, // lbutton
                    null, // rbutton
                    attrUI => // chandle
                    {
                        if (_disposed)
                            return;

                        if (attrUI.Ctrl is UI.CheckBox ctrl)
                        {
                            bool enabled = ctrl.Checked.GetValueOrDefault();
                            ApplyChange(ui, (sel) =>
                                {
                                    foreach (var selected in sel)
                                    {
                                        if (enabled)
                                            selected.Fields.SafeSet("previews", true);
                                        else
                                            selected.Fields.SafeRemoveField("previews");
                                    }
                                });
                        }
                    });
            });
            // The section is kept in the static list before it is handed to the base class.
            _sectionsToKeepAlive.Add(_section);
            base.AddUserInterfaceSection(_section);
        }

        /// <summary>
        /// Reads dir, file and ext through Types.ContentKey, resolves them against the document
        /// with util.ResolvePath, and returns the path only if it names an existing file. A
        /// disposed content, a missing field or any exception gives an empty list.
        /// </summary>
        public override IEnumerable<string> FilesToEmbed
        {
            get
            {
                if (_disposed)
                    return new List<string>();

                try
                {
                    string dir = string.Empty;
                    string file = string.Empty;
                    string ext = string.Empty;
                    if ((Fields?.TryGetValue(Types.ContentKey("dir"), out dir) ?? false)
                        && (Fields?.TryGetValue(Types.ContentKey("file"), out file) ?? false)
                        && (Fields?.TryGetValue(Types.ContentKey("ext"), out ext) ?? false))
                    {
                        var path = util.ResolvePath(dir, file, ext, Doc);
                        if (fs.Path.isFile(path))
                            return new List<string> { path };
                    }
                }
                catch
                {
                }
                return new List<string>();
            }
        }

        /// <summary>
        /// Loads a resource bitmap named by the node type, passing "missing" as the alternative
        /// name. DynamicIcon and VirtualIcon delegate here.
        /// </summary>
        public override bool Icon(System.Drawing.Size size, out System.Drawing.Bitmap bitmap)
        {
            bitmap = null;
            if (_disposed)
                return false;

            return util.GetResBitmap(NodeType, size, out bitmap, "missing");
        }

        public override bool DynamicIcon(System.Drawing.Size size, out System.Drawing.Bitmap bitmap, Rhino.Render.DynamicIconUsage usage)
        {
            bitmap = null;
            if (_disposed)
                return false;

            return Icon(size, out bitmap);
        }

        public override bool VirtualIcon(System.Drawing.Size size, out System.Drawing.Bitmap bitmap)
        {
            bitmap = null;
            if (_disposed)
                return false;

            return Icon(size, out bitmap);
        }

        /// <summary>
        /// Follows the reference chain to its end with GetNode(true), so the simulated Rhino
        /// material comes from the final non-reference node.
        /// </summary>
        public override void SimulateMaterial(ref Rhino.DocObjects.Material sm, bool forDataOnly)
        {
            if (_disposed)
                return;

            BellaMaterial.SimulateMaterial(this, GetNode(true), ref sm, forDataOnly);
        }
    }
}
