/*
 * Serves as the base for Rhino render textures that are backed by a Bella node type. Every
 * instance creates a prototype node in one static scene, and all access to that scene is guarded
 * by a single lock. The constructor creates the prototype and then builds the content's fields
 * from it, adding hidden type-specific parameters and a UV channel field. For previews,
 * CreateEvaluator creates or reuses a named scratch node, copies the current fields into it,
 * prepares it and its dependencies, and hands it to BellaTextureEvaluator. Rhino's own texture
 * transforms are pinned to fixed values, and static helpers resolve any RenderContent to a
 * document texture, by name or by render hash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using bella;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.UI;
using Rhino.UI.Controls;
using Color = System.Drawing.Color;

#pragma warning disable IDE1006

namespace bella_rhino
{
    public abstract class BellaTexture : RenderTexture, IContent
    {
        // Using a static scene and node here prevents DLLs from being leaked
        // Nodes hold events which make use of delegates 
        // These delegates are stored in the scene
        // With each texture having its own scene, this resulted in all of these DLLs being leaked when closing Rhino
        // Using the same scene for TextureEvaluator's prevents DLLs from being leaked
        private static bella.Scene _scene;
        private readonly string _nodeType;
        /// <summary>
        /// Taken from util.NameFromContent and used only to build the scratch node's name, so each
        /// texture's scratch node is distinct within the shared scene.
        /// </summary>
        private readonly string _nodeName;
        private Node _proto;                    // prototype node created from the RenderTexture's typename
        private Node _scratch;                  // scratch node used for the _proto's preview thumbnail
        /// <summary>
        /// A single lock object shared by all instances; every call that touches _scene takes it,
        /// including constructors and preview evaluation.
        /// </summary>
        private static object _sync;
        public abstract Type ContentType { get; }
        static BellaTexture()
        {
            _scene = new Scene();
             _sync = new object();
            lock(_sync)
            {
                // Events and undo are switched off before the definitions are loaded, so the
                // shared scene only serves as a node factory.
                _scene.disableEvents();
                _scene.disableUndo();
                _scene.loadDefs();
            }
        }

        // Because we use a shared scene for textures, we need to be able to clear the node names
        // so we don't get an exception when re-adding a node with the same name 
        internal static void ClearScene()
        {
            lock (_sync)
            {
                _scene.clearNodes();
            }
        }

        private bool _disposed = false;
        /// <summary>
        /// Static list, so every ContentUI ever created stays referenced for the life of the
        /// process; it grows by one on each call to OnAddUserInterfaceSections.
        /// </summary>
        static List<ContentUI> _sectionsToKeepAlive = new List<ContentUI>();
        
        /// <summary>
        /// Holds the prototype parameter names that Builder.ParseNode skips when it creates fields;
        /// derived textures can override it to hide more.
        /// </summary>
        public virtual List<string> Excludes => new List<string>() {"name"};
        public string NodeType => _nodeType ?? "";
        /// <summary>
        /// Returns Node.Empty rather than null, so callers such as TypeName and FilesToEmbed can
        /// call node methods without checking.
        /// </summary>
        public Node Prototype => _proto ?? Node.Empty;

        public override string TypeName => "Bella " + Prototype.label();
        public override string TypeDescription => TypeName + " Texture";

        internal static string ChannelKey => "uvChannel";
        internal static string ChannelLabel => "UV Channel";
        internal RhinoDoc Doc => _doc;
        private RhinoDoc _doc = null;

        public BellaTexture(string nodeType) : base()
        {
            // The document is captured once here, and CopyToNode passes this stored document to
            // Builder.CopyToNode.
            _doc = RhinoDoc.ActiveDoc;
            _nodeType = nodeType;
            _nodeName = util.NameFromContent(this);
           
            lock (_sync)
            {
                // Only the removed nodes are freed: the prototypes and scratch nodes of other
                // textures stay in the shared scene.
                _scene.clearNodes(true);
                _proto = _scene.createNode(_nodeType);
            }

           
            // The first flag set is switched on and the second switched off, so the texture gets
            // quick, progressive and field-driven previews but no Rhino local mapping, adjustment
            // or graph display.
            ModifyRenderContentStyles(
                RenderContentStyles.QuickPreview | RenderContentStyles.ProgressivePreview |
                RenderContentStyles.Fields | RenderContentStyles.DynamicFields,
                RenderContentStyles.TextureSynthesis | RenderContentStyles.PreviewCache |
                RenderContentStyles.LocalTextureMapping | RenderContentStyles.GraphDisplay |
                RenderContentStyles.Adjustment);

            // Must run after _proto is created, because the fields are parsed from the prototype's
            // parameters.
            InitFields();
        }
            
        // UsesChannel is an optional method which can be overriden by derived classes
        // to determine if a particular texture uses uv-map channels for evaluation
        public virtual bool UsesChannel => true;

        // Call this in the TextureEvaluators's RenderContext mapping channel
        internal int UvChannel => UsesChannel ? Fields.Get(ChannelKey, 1) : 0;
     
        /// <summary>
        /// Returns 1 once disposed; otherwise it returns the stored channel (default 1), or 0 for
        /// textures that override UsesChannel to false.
        /// </summary>
        public override int GetMappingChannel() { if (_disposed) return 1;  return UvChannel; } 
        public override void SetMappingChannel(int value, ChangeContexts changeContext)
        {
            if (_disposed) return;
            // The channel is written to the field before the base call, so UvChannel and the UI
            // slider read the new value.
            if(UsesChannel) Fields.SafeSet(ChannelKey, value);
            base.SetMappingChannel(value, changeContext);
        }

        /// <summary>
        /// Obsoleted methods that we don't need to override.
        /// </summary>
        public override Vector3d GetOffset() { return new Vector3d(0,0,0); } 
        /// <summary>
        /// The setters discard their input and the getters return identity values (zero offset and
        /// rotation, unit repeat, repeating wrap, mapping-channel projection), so only the UV
        /// channel field affects how the texture is mapped.
        /// </summary>
        public override void SetOffset(Vector3d v, ChangeContexts changeContext) { }
        public override bool GetOffsetLocked() { return true; } 
        public override void SetOffsetLocked(bool v, ChangeContexts changeContext) { }
        public override bool GetPreviewIn3D() { return false; } 
        public override void SetPreviewIn3D(bool v, ChangeContexts changeContext) { }
        public override TextureProjectionMode GetProjectionMode() { return TextureProjectionMode.MappingChannel; } 
        public override void SetProjectionMode(TextureProjectionMode v, ChangeContexts changeContext) { }
        public override Vector3d GetRepeat() { return new Vector3d(1,1,1); } 
        public override void SetRepeat(Vector3d v, ChangeContexts changeContext) { }
        public override bool GetRepeatLocked() { return true; } 
        public override void SetRepeatLocked(bool v, ChangeContexts changeContext) { }
        public override Vector3d GetRotation() { return new Vector3d(0,0,0); } 
        public override void SetRotation(Vector3d v, ChangeContexts changeContext) { }
        public override TextureWrapType GetWrapType() { return TextureWrapType.Repeating; } 
        public override void SetWrapType(TextureWrapType v, ChangeContexts changeContext) { }

        protected virtual void OnInitFields() { } 
        protected virtual void OnCopyToNode(Node node) { }

        private void InitFields()
        {
            if (_disposed) return;
            // Creates one field for each prototype parameter except those in Excludes, so the
            // content's fields mirror the Bella node type.
            Builder.ParseNode(_proto, Excludes, this, null);
            // apiVersion is registered with an empty string, unlike the sky dome, which stores the
            // live API version.
            Fields.Add("apiVersion", "");
            
            // add that hidden parameters that are used with a particular texture type 
            if (_proto?.isTypeOf("noise") ?? false)
            {
                Fields.Add("frequency", 1.0);
            }
            if (_proto?.isTypeOf("flakes") ?? false)
            {
                Fields.Add("scale", 0.25);
                Fields.Add("sizeVariation", 0.0);
                Fields.Add("normalStrength", 0.0);
            }
            if (_proto?.isTypeOf("scratches") ?? false)
            {
                Fields.Add("frequency", 0.5);
                Fields.Add("thickness", 0.5);
            }
            // Added after the parsed fields, with a default of 1; for UsesChannel == false there
            // is no channel field at all, and UvChannel returns 0.
            if (UsesChannel) Fields.Add(ChannelKey, 1, ChannelLabel);

            // The hook runs last, so derived classes see every base field and can add to it or
            // adjust it.
            OnInitFields();
        }

        internal void CopyToNode(Node node, Node xform, RhinoDoc doc = null)
        {
            if (_disposed) return;
            // Builder.CopyToNode writes the field values into the node first; OnCopyToNode then
            // lets a derived class write anything extra.
            Builder.CopyToNode(this, node, xform, _doc);
            OnCopyToNode(node);
        }
        protected override void OnAddUserInterfaceSections()
        {
            if (_disposed) return;
            var ui = new ContentUI(this);
            _sectionsToKeepAlive.Add( ui ); // Don't let the program prematurely dispose of this object
            AddUserInterfaceSection(ui);
        }
        void IContent.PrependCustomUI(IContentUI ui)
        {
            if (_disposed) return;
        }

        void IContent.AppendChannelUI(IContentUI ui)
        {
            if (_disposed) return;
            // The channel slider is added only for textures that use UV channels, and AddChannelUI
            // also checks the prototype's type before showing it.
            if(UsesChannel) ui.AddChannelUI(_proto);
        }

        void IContent.AppendCustomUI(IContentUI ui)
        {
            if (_disposed) return;
        }

        void IContent.UpdateCustomUI(IContentUI ui)
        {
            if (_disposed) return;
            if(UsesChannel) ui.UpdateChannelUI();
        }

        private void CreateScratchNodes()
        {
            if (_disposed) return;

            lock (_sync)
            {
                // The node's boolean conversion tests whether it is set, so the scratch node is
                // looked up or created once per instance; its name, nodeType_nodeName, makes
                // FindOrCreateNode return the same node after a rebuild.
                if(!_scratch) _scratch = util.FindOrCreateNode(_scene, _nodeType, _nodeType + "_" + _nodeName);
            }
        }

        /// <summary>
        /// Creates a texture evaluator object which is executed in a worker thread 
        /// </summary>
        public override TextureEvaluator CreateEvaluator(RenderTexture.TextureEvaluatorFlags evaluatorFlags)
        {
            // The whole evaluator setup holds the lock because the scratch node lives in the
            // shared scene; CreateScratchNodes takes the same lock again, which C# monitors allow
            // on one thread.
            lock (_sync)
            {
                if (_disposed)
                {
                    return null;
                }
               
                if (PlugIn.SkipTexturePreviews)
                {
                    return null;
                }

                CreateScratchNodes();
                // Picks the first output the scratch node has, in the order outColor, outVector,
                // outNormal, outUV; for example, a node with only outNormal and outUV previews
                // outNormal.
                Output outputForPreview =
                    _scratch.hasOutput("outColor") ? _scratch?.output("outColor") :
                    _scratch.hasOutput("outVector") ? _scratch?.output("outVector") :
                    _scratch.hasOutput("outNormal") ? _scratch?.output("outNormal") :
                    _scratch.hasOutput("outUV") ? _scratch?.output("outUV") :
                    Output.Empty;

                // A node type with none of these outputs gets no preview evaluator.
                if (!outputForPreview)
                {
                    return null;
                }

                try
                {
                    // The current field values are copied on every evaluator request, so the
                    // preview reflects the latest edits; Node.Empty is passed for the transform.
                    CopyToNode(_scratch, Node.Empty, _doc);

                    // Dependencies are prepared before the scratch node itself, so it samples
                    // inputs that are already prepared.
                    var deps = _scratch?.dependencies() ?? new NodeVector(); 
                    foreach (var dep in deps)
                        dep.nodePrep();

                    _scratch?.nodePrep();
                    return new BellaTextureEvaluator(evaluatorFlags, _scratch, deps, outputForPreview);
                }
                catch (Exception e)
                {
                    // Any failure while copying or preparing is logged to Bella and yields no
                    // evaluator instead of propagating into Rhino's preview thread.
                    bella.bella.logError(e.ToString());
                    return null;
                }
            }
        }

        public override bool Icon(Size size, out Bitmap bitmap)
        {
            bitmap = null;
            if (_disposed) return false;
            // The icon is looked up as a resource named after the node type, with "missing" used
            // when none exists.
            return util.GetResBitmap(NodeType, size, out bitmap, "missing");
        }
        public override bool DynamicIcon(Size size, out Bitmap bitmap, DynamicIconUsage usage)
        {
            bitmap = null;
            if (_disposed) return false;
            return this.Icon(size, out bitmap);
        }
        public override bool VirtualIcon(Size size, out Bitmap bitmap)
        {
            bitmap = null;
            if (_disposed) return false;
            return Icon(size, out bitmap);
        }
     
        /// <summary>
        /// This is whats called when a user changes an exposed control 
        /// such as the file path in the picker screen.
        /// </summary>
        public override bool SetParameter(string parameterName, object value)
        {
            try
            {
                // The base call stores the value; the material is then pushed to the change queues
                // only when render-content undo support is on and an undo is not being recorded.
                var ret = base.SetParameter(parameterName, value);

                if (PlugIn.SupportRenderContentUndo)
                if(!util.OptionalUndoHelper.RecordingUndo)
                {
                    // Only a texture whose top-level parent is a material triggers the update; a
                    // standalone texture just returns the base result.
                    var material = TopLevelParent as RenderMaterial;
                    if (material != null)
                        ChangeQueue.UpdateMaterialInAllQueues(material);
                }
                return ret;
            }
            catch (Exception e)
            {
                bella.bella.logError(e.ToString());
                return false;
            }
        }

        public override IEnumerable<string> FilesToEmbed
        {
            get
            {
                var files = new List<string>();
                if (_disposed) return files;

                // Only path-type prototypes embed a file, and only when the dir, file and ext
                // fields are all present.
                if (Prototype.isTypeOf("path"))
                {
                    // resolve the directory
                    if (Fields.TryGetValue(Types.ContentKey("dir"), out string dir) &&
                        Fields.TryGetValue(Types.ContentKey("file"), out string file) &&
                        Fields.TryGetValue(Types.ContentKey("ext"), out string ext))
                    {
                        var path = util.ResolvePath(dir, file, ext);
                        // Empty resolved paths are dropped, and duplicates are not added twice.
                        if (!string.IsNullOrEmpty(path) && !files.Contains(path))
                        {
                            files.Add(path);
                        }
                    }
                }

                return files;
            }
        }

        /// <summary>
        /// Resolution order: a texture with a name and a document is matched by name, where one
        /// match wins and several matches prefer an equal RenderHashWithoutLocalMapping; otherwise
        /// a live top-level parent with the same hash is used, then any document texture with that
        /// hash, and finally the input itself. Non-textures give null, and unnamed textures are
        /// returned unchanged.
        /// </summary>
        internal static RenderTexture FindRenderTexture(RenderContent rc, bool searchByName, RhinoDoc doc = null)
        {
            var rt = rc as RenderTexture;
            if (rt != null && !string.IsNullOrWhiteSpace(rt.Name))
            {
                if (searchByName && doc != null)
                {
                    var textures = doc.RenderTextures.Where(x => x.Name.CompareNoCase(rt.Name) == 0).ToList();
                    if (textures.Count == 1)
                        return textures.First();
                    else if (textures.Count > 1)
                    {
                        return textures.FirstOrDefault((x) => x.RenderHashWithoutLocalMapping == rt.RenderHashWithoutLocalMapping) ?? textures.FirstOrDefault();
                    }
                }

                var t = rt?.TopLevelParent as RenderTexture;
                if (t != null && t.CppPointer != IntPtr.Zero)
                {
                    if (t.RenderHashWithoutLocalMapping == rt.RenderHashWithoutLocalMapping)
                        return t;
                }

                if (doc != null && rt != null)
                {
                    foreach (var t2 in doc.RenderTextures)
                        if (t2.RenderHashWithoutLocalMapping == rt.RenderHashWithoutLocalMapping)
                            return t2;
                }
            }

            return rt;
        }

        internal static bool IsRenderTexture(RenderContent rc, RhinoDoc doc = null)
        {
            // For non-texture content the lookup receives null, so the result depends on rc itself
            // being a RenderTexture.
            var frt = FindRenderTexture(rc as RenderTexture, true, doc);
            return rc is RenderTexture || frt is RenderTexture;
        }

        internal static BellaTexture FindBellaTexture(RenderContent rc, RhinoDoc doc = null)
        {
            // Yields null when the resolved texture is not a BellaTexture, including when rc is
            // not a texture at all.
            return FindRenderTexture(rc, true, doc) as BellaTexture;
        }

        internal static bool IsBellaTexture(RenderContent rc, RhinoDoc doc = null) { return rc is BellaTexture || FindRenderTexture(rc, true, doc) is BellaTexture; }
    }
}
