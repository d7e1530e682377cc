/*
 * Wraps a node from the bella library as a Rhino render material. Each instance creates a typed
 * prototype node and a "pbr" helper node in one static scene, which is guarded by a lock. It turns
 * the prototype's inputs into Rhino content fields and writes them back to scene nodes through
 * Builder. On top of that it adds editor hooks: a PBR texture-set assignment button, UV-channel
 * controls, and section visibility for quick materials. It also resolves and embeds PBR texture
 * files. SimulateMaterial maps node type and field values onto a plain Rhino display material.
 * Static lookups find the document material that matches a given content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Linq;
using System.Reflection;
using static bella_rhino.PlugIn;
using static bella_rhino.UI;
using static bella_rhino.util;
using util = bella_rhino.util;
using static bella.bella;

using Rhino;
using Rhino.Display;
using Rhino.UI;
using Rhino.Render;
using Rhino.PlugIns;
using Rhino.DocObjects;
using Rhino.Render.Fields;
using Rhino.Render.ChangeQueue;
using Rhino.UI.Controls;

using Eto.Forms;

using bella;

namespace bella_rhino
{
	/// <summary>
	/// Abstract base for these materials. Subclasses must supply ContentType and may override
	/// Excludes, UsesChannel, OnInitFields and OnCopyToNode to change which fields are built and
	/// how nodes are filled.
	/// </summary>
	public abstract class BellaMaterial : RenderMaterial, IContent
	{
		/// <summary>
		/// Runs once, before any instance constructor reaches the shared scene. It creates the
		/// scene with events and undo turned off, then loads the definitions that createNode needs
		/// to build typed nodes.
		/// </summary>
		static BellaMaterial()
		{
			_scene = new bella.Scene();
			_sync = new object();

			lock (_sync)
			{
				_scene.disableEvents();
				_scene.disableUndo();
				_scene.loadDefs();
			}
		}

		/// <summary>
		/// Removes every node from the shared scene while holding the same lock that the
		/// constructors use when they create nodes.
		/// </summary>
		internal static void ClearScene()
		{
			lock (_sync)
			{
				_scene.clearNodes();
			}
		}
        #region Constants
        #endregion
        #region Statics

        /// <summary>
        /// One scene shared by every instance. Each access in this class happens inside a lock on
        /// _sync.
        /// </summary>
        static bella.Scene _scene = null;
		static object _sync = null;
		/// <summary>
		/// When true, ApplyTexture, AssignTexture and the viewport-shader step of SimulateMaterial
		/// return before they set any bitmap texture.
		/// </summary>
		static readonly bool SkipTextures = false;

        /// <summary>
        /// Field that holds the texture-set path exactly as the user gave it to SetPbrPath.
        /// </summary>
        internal const string PbrColorPathKey = "pbrColorPath";
        /// <summary>
        /// Field that holds the resolved texture file paths joined with '|'. GetPbrPaths splits it
        /// and FilesToEmbed falls back to it.
        /// </summary>
        internal const string PbrPathsKey = "pbrPaths";

        #endregion
        #region Virtuals

        public abstract Type ContentType { get; }
        /// <summary>
        /// Input names that Builder.ParseNode skips when it creates fields. Each read returns a new
        /// list, so callers can change it without affecting other instances.
        /// </summary>
        public virtual List<string> Excludes => new List<string>{ "name" };

        #endregion
        #region Fields

        readonly string _nodeType = null;
        readonly string _nodeName = null;
        /// <summary>
        /// Prototype node created in the shared scene. InitFields builds this content's fields from
        /// its inputs.
        /// </summary>
        bella.Node _proto = null;
        /// <summary>
        /// Helper "pbr" node. AssignPbr reads its "ext" input to build the open-file dialog's
        /// filter.
        /// </summary>
        bella.Node _pbrProto = null;
		/// <summary>
		/// True when the prototype is of type "material". IsMaterialRelated is its negation, so
		/// non-material Bella contents count as related.
		/// </summary>
		internal bool IsMaterial => Prototype.isTypeOf("material");
		internal bool IsMaterialRelated => !IsMaterial;
        /// <summary>
        /// Static list that keeps every ContentUI created by OnAddUserInterfaceSections referenced.
        /// Nothing in this class removes entries from it.
        /// </summary>
        static List<ContentUI> _sectionsToKeepAlive = new List<ContentUI>();

        #endregion
        #region Properties

        /// <summary>
        /// Reads RhinoDoc.ActiveDoc on every access, so it follows whichever document is active.
        /// The static SimulateMaterial uses rc.Document instead.
        /// </summary>
        RhinoDoc _doc => RhinoDoc.ActiveDoc;
		internal RhinoDoc Doc => _doc;
        public string NodeType => _nodeType ?? "";
		/// <summary>
		/// Falls back to bella.Node.Empty so that callers such as TypeName and
		/// FindBellaMaterialRelated can call label or isTypeOf without a null check.
		/// </summary>
		public bella.Node Prototype => _proto ?? bella.Node.Empty;
		internal bella.Node PbrProto => _pbrProto ?? bella.Node.Empty;
		public override string TypeName => "Bella " + Prototype.label();
		public override string TypeDescription => TypeName + " Material";
		/// <summary>
		/// Key of the integer UV-channel field. InitFields adds it with value 1 only when
		/// UsesChannel is true.
		/// </summary>
		internal static string ChannelKey => "uvChannel";
        internal static string ChannelLabel => "UV Channel";

        #endregion

        /// <summary>
        /// Creates this instance's nodes in the shared scene under the lock, sets the editor
        /// styles, and then builds the fields. InitFields must come last because it parses _proto.
        /// </summary>
        public BellaMaterial(string nodeType)
		{
            _nodeType = nodeType;
            _nodeName = util.NameFromContent(this);

            lock (_sync)
            {
                // Clears the shared scene, passing true, before this instance creates its own
                // prototype and helper nodes.
                _scene?.clearNodes(true);
                _proto = _scene?.createNode(this._nodeType);
                // Added before InitFields parses the prototype. SimulateMaterial checks a child
                // named "viewportShader" first, and a texture found there replaces every other
                // viewport texture.
                _proto.createInput("viewportShader", bella.AttrType.Node);
                _pbrProto = _scene?.createNode("pbr");
            }

            // The first set of flags is enabled on this content and the second set is disabled.
            ModifyRenderContentStyles(
                RenderContentStyles.QuickPreview | RenderContentStyles.ProgressivePreview | RenderContentStyles.Fields | RenderContentStyles.DynamicFields,
                RenderContentStyles.TextureSummary | RenderContentStyles.PreviewCache | RenderContentStyles.LocalTextureMapping | RenderContentStyles.GraphDisplay | RenderContentStyles.Adjustment);

            InitFields();
        }

        #region Dispose

        /// <summary>
        /// When set, every override and helper below returns early with an empty, false or default
        /// result.
        /// </summary>
        bool _disposed = false;

        #endregion

        /// <summary>
        /// When true, a "uvChannel" field is added with default 1 and UvChannel reads it. Otherwise
        /// UvChannel is always 0.
        /// </summary>
        public virtual bool UsesChannel => false;
        internal int UvChannel => UsesChannel ? Fields.Get(ChannelKey, 1) : 0;
        protected virtual void OnInitFields()
        { }

        protected virtual void OnCopyToNode(bella.Node node)
        { }

        /// <summary>
        /// Builds the fields in a fixed order. Builder.ParseNode first creates fields from the
        /// prototype's inputs, except those in Excludes. Then come "apiVersion", the two PBR path
        /// fields for pbr prototypes, and the UV-channel field. The subclass hook runs last, so it
        /// sees all the base fields.
        /// </summary>
        void InitFields()
        {
            if (_disposed) return;
            Builder.ParseNode(_proto, Excludes, this, null);

            Fields.Add("apiVersion", string.Empty);

			// if material is pbr, add path field
			if (_proto?.isTypeOf("pbr") ?? false)
			{
				Fields.Add(PbrColorPathKey, string.Empty);
				Fields.Add(PbrPathsKey, string.Empty);
			}

            if (UsesChannel)
                Fields.Add(ChannelKey, 1, ChannelLabel);

            OnInitFields();
        }

        /// <summary>
        /// Builder writes this content's fields into the target node using the given transform and
        /// document. The subclass hook runs afterwards, so it can adjust what Builder wrote.
        /// </summary>
        internal void CopyToNode(bella.Node node, bella.Node xform, RhinoDoc doc = null)
        {
            if (_disposed) return;
            Builder.CopyToNode(this, node, xform, doc);
            OnCopyToNode(node);
        }

        /// <summary>
        /// Adds one ContentUI section and also records it in the static keep-alive list.
        /// </summary>
        protected override void OnAddUserInterfaceSections()
        {
            if (_disposed) return;
            var section = new ContentUI(this);
            _sectionsToKeepAlive.Add(section);
            AddUserInterfaceSection(section);
        }

        /// <summary>
        /// Lets the user pick a PBR texture set and wires its maps into the texture slots of every
        /// selected principled or uber material. It returns silently if no such content is
        /// selected, if the dialog is cancelled, or if resolve returns 0. Otherwise all changes go
        /// into one undo record named "Assign PBR textures".
        /// </summary>
        private static void AssignPbr(List<RenderContent> selection, bella.Node prototype, bella.Node pbrProto, RhinoDoc doc)
		{
			// A deferred LINQ query. Count() and the foreach below each evaluate it again over the
			// selection.
			var items = selection.Where(x => x.TypeId == Types.TypeIDFor("principled") || x.TypeId == Types.TypeIDFor("uber"));

			if (items.Count() == 0) return;

			var d = new Rhino.UI.OpenFileDialog();
			SetDialogFilter(pbrProto["ext"], d);
			if (d.ShowOpenDialog())
			{
				var textures = new bella.PbrTextureSet();
				// A nonzero result from resolve counts as success. A zero result leaves every
				// material untouched and shows no message.
				if (textures.resolve(d.FileName) != 0)
				{
					// Taken from the prototype of the content whose button was clicked, not from
					// each selected item. The anisotropy slots are then filled for all items or
					// for none.
					var uber = prototype.isTypeOf("uber");

					using (var helper = new util.UndoHelper("Assign PBR textures"))
					{
						foreach (var rc in items)
						{
							helper.BeginUIChange(rc);

                            RenderTexture texform = null;
							// The question is inside the loop, so it is asked once per selected
							// material. A Yes answer creates a separate texform in doc for that
							// material.
							if (Dialogs.ShowMessage("Would you like to create a Texform and assign it to all the textures?\n\nA Texform is used to alter texture repeat/rotation/etc, at the material level (as opposed to altering per-object UVs).", "Create Texform?", ShowMessageButton.YesNo, ShowMessageIcon.Question) == ShowMessageResult.Yes) texform = Types.Create("texform", doc) as RenderTexture;

                            // Empties the primary slot and any extra slots. This is used when the
                            // set has no file for a map, so old textures do not stay attached.
                            void ClearSlots(string slot, string[] extraSlots)
                            {
                                rc.SetChild(null, slot);
                                foreach (var s in extraSlots) rc.SetChild(null, s);
                            }

                            // Builds one texture for a map and attaches it. The path is split into
                            // dir, file and ext, a texture of the given type is created, and its
                            // fields are set inside a Program change block. If the file part is
                            // "oak" and inv is true, the texture is named "oakInv". The texture
                            // itself goes into the primary slot; each extra slot gets a group
                            // instance of it.
                            void AssignSlotTexture(bool haveTex, string path, string type, bool inv, string slot, string[] extraSlots)
                            {
                                if (!haveTex)
                                {
                                    ClearSlots(slot, extraSlots);
                                    return;
                                }
                                var dir = bella.fs.Path.dir(path, false);
                                var file = bella.fs.Path.file(path, false, false);
                                var ext = bella.fs.Path.ext(path, true);
                                var tex = Types.Create(type, null) as RenderTexture;
                                var name = file + (inv ? "Inv" : "");
                                tex.BeginChange(RenderContent.ChangeContexts.Program);
                                tex.Name = name;
                                tex.Fields.SafeSet("name", name);
                                tex.Fields.SafeSet("dir", dir);
                                tex.Fields.SafeSet("file", file);
                                tex.Fields.SafeSet("ext", ext);
                                // Normal maps are created with flipGreen set. The opacity slot
                                // turns strictAlpha off.
                                if (type == "normalMap") tex.Fields.SafeSet("flipGreen", true);
                                if (inv) tex.Fields.SafeSet("invert", inv);
                                if (slot == "opacity") tex.Fields.SafeSet("strictAlpha", false);
                                if (texform != null) tex.SetChild(texform.MakeGroupInstance(), "uvCoord");
                                rc.SetChild(tex, slot);
                                foreach (var s in extraSlots)
                                {
                                    rc.SetChild(tex.MakeGroupInstance(), s);
                                    if (texform != null) tex.SetChild(texform.MakeGroupInstance(), "uvCoord");
                                }
                                tex.EndChange();
                            }

                            // Slot priority is normal, then bump, then displacement. A set that
                            // has only a displacement file still gets haveTex true, the
                            // displacement path, and the type "bumpMap", because "normalMap" is
                            // used only when a normal file exists.
                            AssignSlotTexture((textures.hasNormal() || textures.hasBump()) || textures.hasDisplacement(), textures.hasNormal() ? textures.normal() : textures.hasBump() ? textures.bump() : textures.displacement(), textures.hasNormal() ? "normalMap" : "bumpMap", false, "normal", new string[] { });

                            // The colour map feeds base.color, and a group instance of it feeds
                            // subsurface.color.
                            AssignSlotTexture(textures.hasColor(), textures.color(), "fileTexture", false, "base.color", new string[] { "subsurface.color" });

                            // The ambient-occlusion map drives base.weight.
                            AssignSlotTexture(textures.hasAO(), textures.ao(), "fileTexture", false, "base.weight", new string[] { });

                            AssignSlotTexture(textures.hasOpacity(), textures.opacity(), "fileTexture", false, "opacity", new string[] { });

                            AssignSlotTexture(textures.hasScattering(), textures.scattering(), "fileTexture", false, "subsurface.weight", new string[] { });

                            AssignSlotTexture(textures.hasMetallic(), textures.metallic(), "fileTexture", false, "base.metallic", new string[] { });
							// The same metallic file is used again, inverted, for specular.weight.
							// Without a metallic file this call clears specular.weight first, so
							// the specular step below starts from an empty slot.
							AssignSlotTexture(textures.hasMetallic(), textures.metallic(), "fileTexture", true, "specular.weight", new string[] { });

                            // Roughness feeds both base.metallicRoughness and specular.roughness.
                            // Without a roughness file both slots are cleared.
                            AssignSlotTexture(textures.hasRoughness(), textures.roughness(), "fileTexture", false, "base.metallicRoughness", new string[] { "specular.roughness" });

							// Specular and glossiness maps are used only when the set has no
							// metallic map. An inverted glossiness map replaces whatever the
							// roughness step put into specular.roughness.
							if (!textures.hasMetallic())
							{
	                            if (textures.hasSpecular()) AssignSlotTexture(textures.hasSpecular(), textures.specular(), "fileTexture", false, "specular.weight", new string[] { });
                                if (textures.hasGlossiness()) AssignSlotTexture(textures.hasGlossiness(), textures.glossiness(), "fileTexture", true, "specular.roughness", new string[] { });
							}

							if (uber)
							{
								AssignSlotTexture(textures.hasAniso(), textures.aniso(), "fileTexture", false, "base.anisotropy", new string[] { "specular.anisotropy", "transmission.anisotropy" });
								AssignSlotTexture(textures.hasAnisoRotation(), textures.anisoRotation(), "fileTexture", false, "base.rotation", new string[] { "specular.rotation", "transmission.rotation" });
							}

							// The undo change is closed before the material is pushed to every
							// change queue, so viewports update once per item.
							helper.EndUIChange(rc);
							ChangeQueue.UpdateMaterialInAllQueues(rc as RenderMaterial);
						}
					}

				}
			}
		}

        /// <summary>
        /// Adds the "Assign PBR textures" link only for uber or principled prototypes. A click
        /// passes the editor's current selection, this instance's two prototype nodes and the
        /// active document to AssignPbr.
        /// </summary>
        void IContent.PrependCustomUI(IContentUI ui)
		{
			if (_disposed) return;

			if (_proto.isTypeOf(new bella.StringVector{ "uber", "principled" }))
			{
                var button = new LinkButton { Text = "Assign PBR textures" };
				button.Click += (s, e) => {
					AssignPbr(ui.Selection(true), _proto, _pbrProto, _doc);
				};
				ui.PrependCustomUI("", button);
			}
		}

		void IContent.AppendCustomUI(IContentUI ui)
		{
			if (_disposed) return;
		}

		/// <summary>
		/// Adds the UV-channel control built from the prototype, only for subclasses that use a
		/// channel.
		/// </summary>
		void IContent.AppendChannelUI(IContentUI ui)
        {
			if (_disposed) return;
            if (UsesChannel)
				ui.AddChannelUI(_proto);
        }

		/// <summary>
		/// For quick materials, shows only the sections that fit the first selected item's "type"
		/// field, which defaults to "diffuse". Sections named "common", "quick" or the type itself
		/// are shown, compared without case, and all others are hidden. For type "metal", the
		/// Common, Quick and Metal sections stay visible and a Glass section is hidden. The channel
		/// UI is then refreshed for subclasses that use one.
		/// </summary>
		void IContent.UpdateCustomUI(IContentUI ui)
		{
			if (_disposed) return;
			if (ui?.NodeType == "quickMaterial")
			{
				var item = ui.Selection(false)?.FirstOrDefault();
				if (item != null)
				{
					var type = item?.Fields?.Get("type", "diffuse");
					foreach (var section in ui.HeaderNames)
				    {
				    	if ((string.Compare(section, "common", true) == 0) || 
				    	    (string.Compare(section, "quick", true) == 0) || 
				    	    (string.Compare(section, type, true) == 0))
				    		ui.ShowHeader(section);
				    	else
				    		ui.HideHeader(section);
				    }
				}
			}
			if (UsesChannel)
				ui.UpdateChannelUI();
		}

		/// <summary>
		/// Looks up a resource bitmap named after NodeType, with "missing" passed as the fallback
		/// name. The dynamic and virtual icons below delegate here.
		/// </summary>
		public override bool Icon(Size size, out Bitmap bitmap)
		{
			bitmap = null;
			if (_disposed) return false;

			return GetResBitmap(NodeType, size, out bitmap, "missing");
		}

		public override bool DynamicIcon(Size size, out Bitmap bitmap, DynamicIconUsage usage)
		{
			bitmap = null;
			if (_disposed) return false;
			return Icon(size, out bitmap);
		}

		public override bool VirtualIcon(Size size, out Bitmap bitmap)
		{
			bitmap = null;
			if (_disposed) return false;

			return Icon(size, out bitmap);
		}

		/// <summary>
		/// Calls the base setter and then, when undo is supported and OptionalUndoHelper is not
		/// recording, pushes this material to every change queue so viewports show the new value.
		/// Any exception is logged and reported as false, so it does not reach the caller.
		/// </summary>
		public override bool SetParameter(string parameterName, object value)
		{
			try
			{
				var b = base.SetParameter(parameterName, value);
				if (SupportRenderContentUndo)
					if (!util.OptionalUndoHelper.RecordingUndo)
					{
						ChangeQueue.UpdateMaterialInAllQueues(this);
					}
				return b;
			}
			catch (Exception ex)
			{
				logError(ex.ToString());
				return false;
			}
		}

		#region PbrMaterial
		/// <summary>
		/// Returns the "dir" field for pbr prototypes, or an empty string otherwise.
		/// </summary>
		string GetPbrDir()
		{
			if (_disposed) return string.Empty;
			else if (_proto.isTypeOf("pbr") == false) return string.Empty;

			if (Fields.TryGetValue("dir", out string dir))
				return dir;
			return string.Empty;
		}
		/// <summary>
		/// Joins the "dir" and "file" fields and applies the "ext" field as the extension. It
		/// returns empty unless all three fields exist.
		/// </summary>
		string GetPbrPath()
		{
			if (_disposed) return string.Empty;
			else if (_proto.isTypeOf("pbr") == false) return string.Empty;

			if (Fields.TryGetValue("dir", out string dir) &&
			    Fields.TryGetValue("file", out string file) &&
			    Fields.TryGetValue("ext", out string ext))
				return bella.fs.Path.changeExt(bella.fs.Path.join( dir, file ), ext);
			return string.Empty;
		}
		/// <summary>
		/// Returns the "overrides.color" field for pbr prototypes, or an empty string otherwise.
		/// </summary>
		string GetPbrColorOverridePath()
		{
			if (_disposed) return string.Empty;
			else if (_proto.isTypeOf("pbr") == false) return string.Empty;

			if (Fields.TryGetValue("overrides.color", out string color))
				return color;
			return string.Empty;
		}

		/// <summary>
		/// Chooses the colour image shown in the viewport for a pbr material. A colour override
		/// takes priority: it is used as is if it is an existing file, then as its file name under
		/// "dir" resolved against the document, then matched inside a zip set. Without an override,
		/// a zip set is searched for an entry whose path contains the zip's own file name.
		/// Otherwise the original path is used if it is a file, and if not, its file name under
		/// "dir" is resolved.
		/// </summary>
		internal string GetPbrColorPath()
		{
			if (_disposed) return string.Empty;
			else if (_proto.isTypeOf("pbr") == false) return string.Empty;

			var dir = GetPbrDir();
			var orig = GetPbrPath();

			if (!string.IsNullOrEmpty(GetPbrColorOverridePath()))
			{
				var orPath = GetPbrColorOverridePath();

				if (bella.fs.Path.isFile(orPath))
					return orPath;
				else
				{
					var file = bella.fs.Path.file(orPath, false, true);
					var path = bella.fs.Path.join(dir, file);
					var pre = ResolvePath(path, Doc);
					if (bella.fs.Path.isFile(pre))
						return pre;
					// if we're using a zip and they've specified an override, try to resolve the zip files to find the override
					else if (string.Compare(bella.fs.Path.ext(orig, true), ".zip", true) == 0)
					{
						var pbrSet = new bella.PbrTextureSet();
						if (pbrSet.resolve(orig) != 0)
						{
							// Matching is a case-insensitive substring test. For example, the
							// search term "oak_color" matches a resolved entry
							// "/tmp/set/Oak_Color_2K.png".
							var search = bella.fs.Path.file(orPath, false, false).ToLowerInvariant();
							foreach (var one in pbrSet.resolvedPaths())
								if (one.ToLowerInvariant().Contains(search))
									return one;
						}
					}
					// Returned when no candidate for the override exists, even if the set itself
					// would resolve.
					return string.Empty;
				}
			}
			else if (string.Compare(bella.fs.Path.ext(orig, true), ".zip", true) == 0)
			{
				var pbrSet = new bella.PbrTextureSet();
				if (pbrSet.resolve(orig) != 0)
				{
					var search = bella.fs.Path.file(orig, false, false).ToLowerInvariant();
					foreach (var one in pbrSet.resolvedPaths())
					    if (one.ToLowerInvariant().Contains(search))
							return one;
				}
				return string.Empty;
			}

			if (bella.fs.Path.isFile(orig))
				return orig;

			// This last step returns whatever ResolvePath gives for the file name placed under
			// "dir", without checking that the file exists.
			var file2 = bella.fs.Path.file(orig, false, true);
			var path2 = bella.fs.Path.join(dir, file2);
			return ResolvePath(path2, Doc);
		}
	
		/// <summary>
		/// Splits the stored '|' list, dropping empty entries, and resolves each entry against the
		/// document. Empty results and repeats are skipped, and the first-seen order is kept. For
		/// "a.png||b.png|a.png", the three entries yield two paths if both a.png entries resolve
		/// alike. Any exception returns an empty list.
		/// </summary>
		List<string> GetPbrPaths()
		{
			try
			{
				var list = new List<string>();
				if (_disposed) return list;
				// With a null prototype the comparison is null == false, which is false, so the
				// method goes on to read the fields.
				if (_proto?.isTypeOf("pbr") == false) return list;

				string paths = string.Empty;
				var ok = Fields?.TryGetValue(PbrPathsKey, out paths);
				if (ok == false) return list;

				if (string.IsNullOrWhiteSpace(paths)) return list;
				var p = paths.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
				if (p.Length < 1) return list;

				foreach (var pathRaw in p)
				{
					var path = ResolvePath(pathRaw, Doc);
					if (!string.IsNullOrEmpty(path) && !list.Contains(path))
					{
						list.Add(path);
					}
				}

				return list;
			}
			catch
			{
				return new List<string>();
			}
		}

		/// <summary>
		/// Stores a texture-set path and applies the set to the prototype. Success records the path
		/// as given, not the resolved one, plus the '|' joined resolved files. Then it copies the
		/// fourteen override inputs that applyTo filled on _proto into the matching "overrides.*"
		/// fields. A blank path or a failed resolve clears both path fields.
		/// </summary>
		internal void SetPbrPath(string path)
		{
			if (_disposed) return;
			if (_proto?.isTypeOf("pbr") == false) return;

			string p;
			var ok = Fields.TryGetValue(PbrColorPathKey, out p);
			// A stored null counts as an empty string. Stored "" with path "" returns early, but a
			// null path with stored "" goes on to clear both fields.
			if (ok && path == (p ?? string.Empty))
				return;

			if (string.IsNullOrWhiteSpace(path))
			{
				Fields.SafeSet(PbrColorPathKey, string.Empty);
				Fields.SafeSet(PbrPathsKey, string.Empty);
			}
			else
			{
				// Only this resolved path is passed to resolve, while the field keeps the caller's
				// original string.
				var resPath = ResolvePath(path, Doc);
        var pbrSet = new bella.PbrTextureSet();
				if (pbrSet.resolve( resPath ) != 0)
				{
					// collect resolved texture file paths
					var paths = new List<string>();
					foreach (var p2 in pbrSet.resolvedPaths()) paths.Add(p2);

					// write them out to the material node fields
					Fields.SafeSet(PbrColorPathKey, path);
					Fields.SafeSet(PbrPathsKey, string.Join("|", paths));

					//apply the textures - cache off and restore the overrides
					pbrSet.applyTo(_proto);
					Fields.SafeSet("overrides.opacity", _proto["overrides"]["opacity"].asString());
					Fields.SafeSet("overrides.color", _proto["overrides"]["color"].asString());
					Fields.SafeSet("overrides.roughness", _proto["overrides"]["roughness"].asString());
					Fields.SafeSet("overrides.metallic", _proto["overrides"]["metallic"].asString());
					Fields.SafeSet("overrides.specular", _proto["overrides"]["specular"].asString());
					Fields.SafeSet("overrides.glossiness", _proto["overrides"]["glossiness"].asString());
					Fields.SafeSet("overrides.aniso", _proto["overrides"]["aniso"].asString());
					Fields.SafeSet("overrides.anisoRotation", _proto["overrides"]["anisoRotation"].asString());
					Fields.SafeSet("overrides.bump", _proto["overrides"]["bump"].asString());
					Fields.SafeSet("overrides.normal", _proto["overrides"]["normal"].asString());
					Fields.SafeSet("overrides.displacement", _proto["overrides"]["displacement"].asString());
					Fields.SafeSet("overrides.emission", _proto["overrides"]["emission"].asString());
					Fields.SafeSet("overrides.scattering", _proto["overrides"]["scattering"].asString());
					Fields.SafeSet("overrides.ao", _proto["overrides"]["ao"].asString());
				}
				else
				{
					Fields.SafeSet(PbrColorPathKey, string.Empty);
					Fields.SafeSet(PbrPathsKey, string.Empty);
				}
			}
		}

		/// <summary>
		/// Lists the files Rhino should embed for a pbr material. If the dir, file and ext fields
		/// exist and ext ends in "zip" (case-insensitive), only the zip is returned, and only if it
		/// exists on disk. Otherwise the resolved texture list from GetPbrPaths is returned. Any
		/// exception yields an empty list.
		/// </summary>
		public override IEnumerable<string> FilesToEmbed
		{
			get
			{
				if (_disposed) return new List<string>();
				try
				{
					if (_proto?.isTypeOf("pbr") == false) return new List<string>();
					var dir = string.Empty;
					var file = string.Empty;
					var ext = string.Empty;
					var isZip = (Fields?.TryGetValue(Types.ContentKey("dir"), out dir) ?? false)
					         && (Fields?.TryGetValue(Types.ContentKey("file"), out file) ?? false)
					         && (Fields?.TryGetValue(Types.ContentKey("ext"), out ext) ?? false)
					         && (ext?.EndsWith("zip", StringComparison.InvariantCultureIgnoreCase) ?? false);
					if (isZip)
					{
						var path = ResolvePath(dir, file, ext, Doc);
						if (bella.fs.Path.isFile(path))
						{
							return new List<string> { path };
						}
						else
						{
							return new List<string>();
						}
					}
					return GetPbrPaths();
				}
				catch
				{
					return new List<string>();
				}
			}
		}
		#endregion

		/// <summary>
		/// Puts the render texture found in the given slot into WCS box projection and sets the
		/// simulated texture to WCS box on mapping channel 1. A null material returns at once; a
		/// slot with no texture changes only the simulated texture.
		/// </summary>
		void SetWcsProjection(Rhino.DocObjects.Material sm, Rhino.Render.SimulatedTexture st, RenderMaterial.StandardChildSlots texSlot)
		{
			if (_disposed) return;
			if (sm == null)
				return;

			// For Bella textures the texform uses WCS box projection, so the texture
			// and its simulated texture are set to WCS box projection as well.

			Rhino.Render.RenderTexture rt = sm.RenderMaterial?.GetTextureFromUsage(texSlot);
			if (rt != null)
			{
				rt.SetProjectionMode(TextureProjectionMode.WcsBox, RenderContent.ChangeContexts.Program);
			}
			st.SetMappingChannelAndProjectionMode(Rhino.Render.SimulatedTexture.ProjectionModes.WcsBox, 1, Rhino.Render.SimulatedTexture.EnvironmentMappingModes.Automatic);
		}

		/// <summary>
		/// Delegates to the static overload with this content and its own prototype.
		/// </summary>
		public override void SimulateMaterial(ref Rhino.DocObjects.Material sm, bool forDataOnly)
		{
			if (_disposed) return;
			SimulateMaterial(this, _proto, ref sm, forDataOnly);
		}

		/// <summary>
		/// Finds an input by path, falling back to the node's meta group for "_od" paths.
		/// "mat1._meta.base.color._od" on node "mat1" becomes "base_color" and returns
		/// meta["base_color"]["_od"]. "base.color_od" also becomes "base_color". The "._od" test
		/// comes first because such paths also end in "_od". It returns Input.Empty when nothing is
		/// found.
		/// </summary>
		internal static bella.Input findInput(bella.Node node, string path)
		{
			var i = node.findInput(path);
			if (i) return i;

			if (path.EndsWith("._od"))
			{
				// Replace removes every occurrence, not only the suffix, so an "_od" elsewhere in
				// the path is stripped too.
				var newPath = path.Replace(node.id() + "._meta.", "").Replace("._od", "").Replace(".", "_");

				var metaGroup = node.meta();
				if (metaGroup.hasInput(newPath) && metaGroup[newPath].hasInput("_od"))
					return metaGroup[newPath]["_od"];
			}
			else if (path.EndsWith("_od"))
			{
				string newPath = path.Replace("_od", "").Replace(".", "_");

				var metaGroup = node.meta();
				if (metaGroup.hasInput(newPath) && metaGroup[newPath].hasInput("_od"))
					return metaGroup[newPath]["_od"];
			}

			return bella.Input.Empty;
		}

		/// <summary>
		/// Builds a temporary texture from a fixed type id so that the bitmap path can carry
		/// repeat, offset and rotation from the node's transform into a simulated texture. If that
		/// texture cannot be created, the plain path is set as the bitmap. A blank override falls
		/// back to the node's own path.
		/// </summary>
		static void ApplyTexture(Rhino.DocObjects.Material sm, bella.Node texNode, string pathOverride, bool forDataOnly, Rhino.RhinoDoc doc)
		{
			if (SkipTextures) return;
			if (string.IsNullOrWhiteSpace(pathOverride) && texNode.isPath())
				pathOverride = texNode.asPath();
			var newTexture = Rhino.Render.RenderContentType.NewContentFromTypeId(new System.Guid("57e0ed08-1907-4529-b01b-0c4a242455fd")) as RenderTexture;
			if (newTexture == null)
			{
				sm.SetBitmapTexture(pathOverride);
				return;
			}

			var multiplier = 1.0;
			var screenCoord = false;
			var boxCoord = false;
			// "screen…" projections use Screen mode. "cubic" uses WcsBox and "planar" uses Wcs,
			// both with a multiplier of 1 / DocScale(doc); a scale of 10 gives 0.1. Any other
			// value keeps the defaults.
			if (texNode.isTypeOf("texture3d") || texNode.isTypeOf("pbr") || texNode.hasInput("projection", bella.AttrType.String))
			{
				var projection = texNode["projection"].asString();

				if (projection.StartsWith("screen"))
				{
					screenCoord = true;
					newTexture.SetProjectionMode(TextureProjectionMode.Screen, RenderContent.ChangeContexts.Program);
				}
				else if (projection == "cubic")
				{
					boxCoord = true;
					multiplier = 1.0 / DocScale(doc);
					newTexture.SetProjectionMode(TextureProjectionMode.WcsBox, RenderContent.ChangeContexts.Program);
				}
				else if (projection == "planar")
				{
					boxCoord = true;
					multiplier = 1.0 / DocScale(doc);
					newTexture.SetProjectionMode(TextureProjectionMode.Wcs, RenderContent.ChangeContexts.Program);
				}
			}

			// fold in uv transform
			var xform = texNode["xform"].asMat4();
			// For non-screen projections, (0.5, -0.5, 0.5) is added to the v3 row and the whole
			// matrix is scaled by the multiplier.
			if (!screenCoord)
			{
				xform.v3 += new bella.Vec4(0.5, -0.5, 0.5, 0);
				xform *= multiplier;
			}

			// Only cubic and planar keep the node's transform. Screen and all other cases fall
			// back to identity, which gives repeat 1, zero offset and zero rotation.
			if (!boxCoord)
			{
				xform = bella.Mat4.Identity;
			}

			var size = xform.scale();
			var offset = xform.translation();

			var rawRot = xform.rotation();
			var eulers = rawRot.eulers();

			if (screenCoord)
			{
				size = 1.0 / size;
				eulers = -eulers;
				offset *= new bella.Vec3(-1, 1, 1);
			}
			else
			{
				// Box projections negate x and z and then swap y and z. An offset of (1, 2, 3)
				// becomes (-1, 2, -3) and then (-1, -3, 2).
				offset *= new bella.Vec3(-1, 1, -1);
				var tmp = offset.z;
				offset.z = offset.y;
				offset.y = tmp;
			}

			// convert from radians to degrees
			eulers.x = bella.math.r2d(eulers.x);
			eulers.y = bella.math.r2d(eulers.y);
			eulers.z = bella.math.r2d(eulers.z);

			// sd keeps the extracted scale for "rdk-texture-size", and repeat is its reciprocal: a
			// scale of 2 gives size 2 and repeat 0.5. For screen the earlier inversion cancels
			// this one.
			var sd = size;
			size = 1.0 / size;
			newTexture.SetRepeatLocked(false, RenderContent.ChangeContexts.Program);
			newTexture.SetOffsetLocked(false, RenderContent.ChangeContexts.Program);
			newTexture.SetRepeat(size.ToVector3d(), RenderContent.ChangeContexts.Program);
			newTexture.SetOffset(offset.ToVector3d(), RenderContent.ChangeContexts.Program);
			newTexture.SetRotation(eulers.ToVector3d(), RenderContent.ChangeContexts.Program);

			// The same values are set again through the named parameters after the typed setters
			// above.
			newTexture.SetParameter("rdk-texture-repeat-locked", false);
			newTexture.SetParameter("rdk-texture-offset-locked", false);
			newTexture.SetParameter("rdk-texture-size", sd.ToVector3d());
			newTexture.SetParameter("rdk-texture-repeat", size.ToVector3d());
			newTexture.SetParameter("rdk-texture-offset", offset.ToVector3d());
			newTexture.SetParameter("rdk-texture-rotation", eulers.ToVector3d());

			// Skip when only data is wanted or previews are turned off, otherwise Disallow. The
			// same rule is used at each SimulatedTexture call in this class.
			var genType = (forDataOnly || SkipTexturePreviews)
				? Rhino.Render.RenderTexture.TextureGeneration.Skip
				: Rhino.Render.RenderTexture.TextureGeneration.Disallow;

			newTexture.SetParameter("filename", pathOverride);
			var simulatedTexture = newTexture?.SimulatedTexture(genType, -1, null);
			sm.SetBitmapTexture(simulatedTexture?.Texture());
		}

		/// <summary>
		/// Tries three sources in order: a render texture's simulated bitmap, then ApplyTexture for
		/// a node holding a path, then a non-blank override path set directly. Any exception is
		/// logged, so one bad texture does not stop the rest of the material simulation.
		/// </summary>
		static void AssignTexture(Rhino.DocObjects.Material sm, Rhino.Render.RenderTexture rt, bella.Node texNode, string pathOverride, bool forDataOnly, Rhino.RhinoDoc doc)
		{
			if (SkipTextures) return;
			try
			{
				if (rt != null)
				{
					var genType = (forDataOnly || SkipTexturePreviews)
						? Rhino.Render.RenderTexture.TextureGeneration.Skip
						: Rhino.Render.RenderTexture.TextureGeneration.Disallow;

					var simulatedTexture = rt.SimulatedTexture(genType, -1, null);
					sm.SetBitmapTexture(simulatedTexture.Texture());
				}
				else if (texNode.isPath())
				{
					ApplyTexture(sm, texNode, pathOverride, forDataOnly, doc);
				}
				else if (!string.IsNullOrWhiteSpace(pathOverride))
				{
					sm.SetBitmapTexture(pathOverride);
				}
			}
			catch (Exception e)
			{
				logError($"{e}");
			}
		}

		/// <summary>
		/// Fills a Rhino display material with an approximation of the Bella node. It first
		/// resolves blend and reference chains to the node that holds the values. Then it sets
		/// baseline values and lets a viewport-shader texture short-circuit everything else. After
		/// that it derives roughness and runs one branch per node family, then the specular-layer
		/// block, then fixed per-type overrides, and finally opacity. Later steps overwrite earlier
		/// ones, so their order matters.
		/// </summary>
		internal static void SimulateMaterial(RenderContent rc, bella.Node proto, ref Rhino.DocObjects.Material sm, bool forDataOnly)
		{
			if (rc == null) return;
			if (sm == null) return;

			var doc = rc.Document;

			var node = proto;

			var fields = rc.Fields;
			// Only reference materials read values from the node graph first; every other content
			// reads them from its own fields.
			var useNode = rc is BellaRefMaterial;

			// A blend material is simulated as its first entry whose "material" input connects to
			// a node. If no entry does, the blend node itself stays.
			if (node?.isTypeOf("blendMaterial") ?? false)
			{
				var mats = node["materials"];
				for (uint i=0; i<mats.inputCount(); i++)
					if (mats[i]["material"].asNode())
					{
						node = mats[i]["material"].asNode();
						break;
					}
			}
			// Follows "node" links through any chain of reference materials until it reaches a
			// node of another type.
			while (node?.isTypeOf("refMaterial") ?? false)
				node = node["node"].asNode();

			var baseColor     = Color4f.White;
			var borderColor   = Color4f.Black;

			// Baseline values: diffuse, transparent and emission colours black, reflection and
			// specular colours white, IOR 1.5, and no reflectivity or transparency.
			sm.IndexOfRefraction       = 1.5;
			sm.FresnelIndexOfRefraction = 1.5;
			sm.Reflectivity             = 0;
			sm.ReflectionGlossiness     = 0;
			sm.Transparency             = 0;
			sm.DiffuseColor             = borderColor.AsSystemColor();
			sm.ReflectionColor          = baseColor.AsSystemColor();
			sm.SpecularColor            = baseColor.AsSystemColor();
			sm.TransparentColor         = borderColor.AsSystemColor();
			sm.EmissionColor            = borderColor.AsSystemColor();

			// add texture on viewport material first, overriding all other textures
			if (BellaTexture.FindRenderTexture(Child("viewportShader"), true, doc) is RenderTexture viewportTex)
			{
				if (SkipTextures) return;
				var genType = (forDataOnly || SkipTexturePreviews)
					? Rhino.Render.RenderTexture.TextureGeneration.Skip
					: Rhino.Render.RenderTexture.TextureGeneration.Disallow;

				var simulatedTexture = viewportTex.SimulatedTexture(genType, -1, null);
				sm.SetBitmapTexture(simulatedTexture.Texture());
				if (GetBool("strictAlpha", out bool strict, viewportTex) && (strict == false))
					sm.SetTransparencyTexture(simulatedTexture.Texture());
				return;
			}

			var metal = false;
			var copper = false;
			var thinShell = false;
			var oren = false;
			var applyGloss = true;

			var ior = 1.51;
			var roughness = 1.0;
			var baseWeight = 1.0;
			var metallicRoughness = 0.75;
			var metallic = 0.0;
			var principled = node.isTypeOf(new bella.StringVector{ "principled", "uber" });

			// When base.weight, base.metallicRoughness and base.metallic all exist, roughness = 1
			// − weight × metallic × (1 − metallicRoughness / 100). Weight 1, metallicRoughness 25
			// and metallic 1 give shine 0.75, so roughness is 0.25 and gloss 0.75. Otherwise a
			// "roughness" field of 40 gives 0.4. Failing that, a reference node's raw "roughness"
			// is used, or 0.85.
			if (GetDouble("base.weight", out baseWeight) && GetDouble("base.metallicRoughness", out metallicRoughness) && GetDouble("base.metallic", out metallic))
			{
				metallicRoughness *= 0.01;
				var shine = baseWeight * metallic * (1.0 - metallicRoughness);
				roughness = 1.0 - shine;
			}
			else if (GetDouble("roughness", out roughness))
				roughness *= 0.01;
			else
				roughness = (useNode && node.hasInput("roughness")) ? node["roughness"].asReal() : 0.85;
			var gloss = 1.0 - roughness;

			// For principled and uber, the colour is built by scaling base.color by base.weight,
			// then mixing in subsurface and thinMedium colours by their weights. Base (1, 0, 0) at
			// weight 0.5 gives (0.5, 0, 0); mixing subsurface (0, 0, 1) at 0.5 gives (0.25, 0,
			// 0.5).
			if (node.isTypeOf(new bella.StringVector{ "principled", "uber" }))
			{
				// convert base/subsurface/thinShell weight/color to one value
				var f = Color4f.Black;
                if (GetColor("base.color", out Color4f c1) && GetDouble("base.weight", out baseWeight)) f = ScaleColor(c1, baseWeight);
                if (GetColor("subsurface.color", out Color4f c) && GetDouble("subsurface.weight", out double d)) f = MixColor(f, c, d);
                if (GetColor("thinMedium.color", out Color4f c50) && GetDouble("thinMedium.weight", out double d50)) f = MixColor(f, c50, d50);

				// for refractive shells, treat the topcoat as a separate and special-case
				if (GetString("thinMedium.substrate", out string st) && st == "disabled")
				{
					sm.DiffuseColor = f.AsSystemColor();
					sm.ReflectionColor = f.AsSystemColor();
					sm.SpecularColor = f.AsSystemColor();
					sm.TransparentColor = f.AsSystemColor();
					sm.SpecularColor = System.Drawing.Color.White;
					sm.Transparency = 0.5;
					sm.IndexOfRefraction = 1.5;
					sm.FresnelIndexOfRefraction = 1.5;
					sm.Reflectivity = 0.5;
					sm.RefractionGlossiness = 0.5 * 0.15;
				}
				else
				{
					// apply as base
					sm.DiffuseColor = f.AsSystemColor();
					sm.ReflectionColor = f.AsSystemColor();
					sm.SpecularColor = f.AsSystemColor();
					// A transmission colour with a weight makes the shell see-through:
					// transparency is weight × 0.5, so weight 1 gives 0.5, and the transmission
					// colour becomes the transparent colour.
					if (GetColor("transmission.color", out Color4f c52) && GetDouble("transmission.weight", out double d52))
					{
						// apply as glossy thin shell
						sm.TransparentColor = c52.AsSystemColor();
						sm.SpecularColor = System.Drawing.Color.White;
						sm.Transparency = d52 * 0.5;
						sm.IndexOfRefraction = 1.5;
						sm.FresnelIndexOfRefraction = 1.5;
						sm.Reflectivity = 0.5;
						sm.RefractionGlossiness = 0.5 * 0.15;
					}
				}

				var baseTexNode = bella.Node.Empty;
				if (useNode)
					baseTexNode = node["base"]["color"].output().node();

				// GetBool treats an existing "_od" input as true, which skips the child texture
				// lookup. The connected node, if any, can then still supply a path.
				var tex2 = GetBool("base.color_od", out bool ok) && ok
				? null
				: BellaTexture.FindRenderTexture(Child("base.color"), true, doc);

				AssignTexture(sm, tex2, baseTexNode, string.Empty, forDataOnly, doc);
			}
			else if (node.isTypeOf("pbr"))
			{
				var bc = Color4f.White;
                if (GetColor("borderColor", out Color4f c))
				{
					bc = c;

					sm.DiffuseColor = bc.AsSystemColor();
					sm.ReflectionColor = bc.AsSystemColor();
					sm.SpecularColor = bc.AsSystemColor();
				}

				if (useNode)
				{
					var strPath = node.asPath();
					var pbrSet = new bella.PbrTextureSet();
					if( pbrSet.resolve(strPath) != 0 ) {
						pbrSet.applyTo(node);
						AssignTexture(sm, null, node, pbrSet.color(), forDataOnly, doc);
					}
					else
						AssignTexture(sm, null, node, string.Empty, forDataOnly, doc);
				}
				else
				{
					if (!SkipTextures) sm.SetBitmapTexture(PbrColorPath());
				}

			} else if (node.hasInput("reflectance"))
			{
				var bc = Color.FromArgb(0xff, 0x50, 0x50, 0x50);

				var texExists = GetBool("reflectance_od", out bool ok) && ok;
				var tex = texExists ? null : BellaTexture.FindRenderTexture(Child("reflectance"), true, doc);

				var copperTex = (tex != null && Types.BellaNodeType(tex) == "complexIor");

				Color copperColor = Color.Black;
				var texInput = bella.Node.Empty;
				if (useNode)
					texInput = node["reflectance"].output().node();

				var reflValid = tex != null || !bella.bella.isNull(texInput);

				if (copperTex && GetString("type", out string copperType, tex))
				{
					var ii = IorInfo.FindType(copperType);
					copperColor = (ii != null) ? ii.color.ToRgba().ToColor() : bc;
				}
				
				if (!texInput && GetColor("reflectance", out Color4f c1))
				{
					sm.DiffuseColor = c1.ToSys();
					sm.SpecularColor = c1.ToSys();
					sm.ReflectionColor = c1.ToSys();
				} else
                   c1 = new Color4f(0.6f, 0.6f, 0.6f, 1.0f);

				if (copperTex) c1 = Rhino.Render.ConvertibleExtensions.ToColor4f(copperColor.ToArgb());

				// For conductors, HSL saturation and lightness are raised by 10% and clamped, so S
				// 0.5 becomes 0.55 and S 0.95 becomes 1. With a non-copper texture, the flat
				// colours are the fixed grey and reflectivity is 1 − (0.1 + 0.8r); at r 0.25 that
				// is 0.7. Without one, reflectivity is 1 − (0.1 + 0.4r), which gives 0.8, and
				// glossiness is 0.1 + 0.6r, which gives 0.25.
				if (node.isTypeOf("conductor"))
				{
					if (!copperTex)
					{
						var h2 = c1.ToEto().ToHSL();
						h2.S = (h2.S * 1.1f).Clamp(0, 1);
						h2.L = (h2.L * 1.1f).Clamp(0, 1);
						c1 = h2.ToColor().ToColor4f();
					}

					thinShell = false;
					metal = true;
					oren = false;
					applyGloss = true;

					sm.AmbientColor = System.Drawing.Color.Black;
					sm.EmissionColor = System.Drawing.Color.Black;

					sm.TransparentColor = System.Drawing.Color.Black;
					sm.FresnelIndexOfRefraction = 1.56;
					sm.FresnelReflections = false;
					sm.Transparency = 0;

					if (reflValid && !copperTex)
					{
						sm.DiffuseColor = bc;
						sm.SpecularColor = bc;
						sm.ReflectionColor = bc;

						sm.Reflectivity = 1.0 - (0.1 + 0.8 * roughness);
						sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
						sm.RefractionGlossiness = 0.10 + 0.6 * roughness;
					}
					else
					{
						sm.DiffuseColor = c1.ToSys();
						sm.SpecularColor = c1.ToSys();
						sm.ReflectionColor = c1.ToSys();

						sm.Reflectivity = 1.0 - (0.1 + 0.4 * roughness);
						sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
						sm.RefractionGlossiness = 0.10 + 0.6 * roughness;
					}
					if (copperTex)
					{
						sm.DiffuseColor = copperColor;
						sm.SpecularColor = copperColor;
						sm.ReflectionColor = copperColor;
					}
				} else if (node.isTypeOf("orenNayar"))
				{
					roughness = 0.85;
					gloss = 1.0 - roughness;
					
					thinShell = false;
					metal = false;
					oren = true;
					applyGloss = true;
					
					sm.DiffuseColor = c1.ToSys();
					sm.SpecularColor = System.Drawing.Color.White;
					sm.ReflectionColor = System.Drawing.Color.White;
					sm.Reflectivity = 0.0;
					sm.ReflectionGlossiness = 0.0;
					sm.TransparentColor = System.Drawing.Color.Black;
					sm.Transparency = 0.0;
				}

				AssignTexture(sm, tex, texInput, string.Empty, forDataOnly, doc);
			}
			else if (node.hasInput("transmittance"))
			{
				thinShell = true;

				var gc = System.Drawing.Color.FromArgb(0xff, 0xb4, 0xdc, 0xc8);

				var texExists = GetBool("transmittance_od", out bool ok) && ok;
				var tex = texExists ? null : BellaTexture.FindRenderTexture(Child("transmittance"), true, doc);
				var iorTex = texExists ? null : BellaTexture.FindRenderTexture(Child("ior"), true, doc);

				var complexIor = (iorTex != null && Types.BellaNodeType(iorTex) == "complexIor");

				var complexColor = System.Drawing.Color.Black;
				var texInput = bella.Node.Empty;
				if (useNode)
					texInput = node["transmittance"].output().node();

				if (complexIor && GetString("type", out string complexType, iorTex))
				{
					var ii = IorInfo.FindType(complexType);
					complexColor = (ii != null) ? ii.color.ToRgba().ToColor() : gc;
				}

				if (!GetDouble("ior", out ior))
					ior = node["ior"].asReal();

				if (GetColor("transmittance", out Color4f c2))
				{
					if (complexIor)
					    c2 = complexColor.ToRgba().ToColor4f();

					var specColor = Color4f.White;
					var reflColor = Color4f.White;

					// Two HSB variants are made from the colour. The body colour gets saturation ×
					// 10 and brightness halved; the reflection colour gets saturation × 1.15 and
					// brightness 0.5 + B / 2. For S 0.05 and B 0.8, the body becomes S 0.5, B 0.4
					// and the reflection S 0.0575, B 0.9.
					var h = c2.ToEto().ToHSB();
					var h2 = c2.ToEto().ToHSB();
					h.S = (h2.S * 10.0f).Clamp(0, 1);
					h.B *= 0.5f;
					c2 = h.ToColor().ToColor4f();
					h2.S = (h2.S * 1.15f).Clamp(0, 1);
					h2.B = (0.5f + h2.B * 0.5f);
					reflColor = h2.ToColor().ToColor4f();

					sm.IndexOfRefraction = ior;
					sm.FresnelIndexOfRefraction = ior;
					sm.Reflectivity = 1.0 - (0.10 + 0.5 * roughness);
					sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
					sm.RefractionGlossiness = 0.10 + 0.6 * roughness;

					thinShell = true;
					metal = false;
					applyGloss = false;

					sm.DiffuseColor = c2.AsSystemColor();
					sm.SpecularColor = specColor.AsSystemColor();
					sm.ReflectionColor = reflColor.AsSystemColor();
					sm.TransparentColor = c2.AsSystemColor();
					sm.Transparency = 0.6;
				}

				var useTexResult = complexIor ? iorTex : tex;
				if (useTexResult != null)
				{
					var genType = (forDataOnly || SkipTexturePreviews)
						? Rhino.Render.RenderTexture.TextureGeneration.Skip
						: Rhino.Render.RenderTexture.TextureGeneration.Disallow;

					var simulatedTexture = useTexResult.SimulatedTexture(genType, -1, null);
					sm.SetTransparencyTexture(simulatedTexture.Texture());
				}
				else if (texInput.isPath())
					sm.SetTransparencyTexture(texInput.asPath());
			}
			else if (node.isTypeOf("complexIor"))
			{
				if (GetString("type", out string tIor))
				{
					var ii = IorInfo.FindType(tIor);

					if (ii != null)
					{
						sm.DiffuseColor = ii.color;
						sm.ReflectionColor = ii.color;
						sm.Transparency = 1.0 - ii.opacity;

						if (ii.IsMetal)
						{
							metal = true;
							sm.SpecularColor = ii.color;
						}
						else
						{
							thinShell = ii.IsTransparent;

							sm.SpecularColor = System.Drawing.Color.White;
						}
					}
					else
					{
						sm.DiffuseColor = System.Drawing.Color.FromArgb(200, 200, 200);
						sm.ReflectionColor = System.Drawing.Color.FromArgb(200, 200, 200);
					}
				}
			}
			else if (node.hasInput("color")) // 'basic' material processing
			{
				var bc = System.Drawing.Color.FromArgb(0xff, 0x50, 0x50, 0x50);

				var texExists = GetBool("transmittance_od", out bool ok) && ok;
				var tex = texExists ? null : BellaTexture.FindRenderTexture(Child("color"), true, doc);
				var copperTex = (tex != null && Types.BellaNodeType(tex) == "complexIor");

				Color copperColor = Color.Black;
				var useTexture = false;
				var texInput = bella.Node.Empty;
				if (useNode)
					texInput = node["color"].output().node();

				var colorValid = tex != null || !bella.bella.isNull(texInput);

				if (copperTex && GetString("type", out string copperType, tex))
				{
					var ii = IorInfo.FindType(copperType);
					copperColor = (ii != null) ? ii.color.ToRgba().ToColor() : bc;
				}
				
				if (GetColor("color", out Color4f c1))
				{
					sm.DiffuseColor = c1.ToSys();
					sm.SpecularColor = c1.ToSys();
					sm.ReflectionColor = c1.ToSys();
				} else
	               c1 = new Color4f(0.6f, 0.6f, 0.6f, 1.0f);
	           	if (copperTex) c1 = copperColor.ToRgba().ToColor4f();

				// Metals set both the copper and metal flags. The copper flag later halves
				// roughness's effect on reflectivity. An IorInfo match on "type" replaces the
				// colour; otherwise the colour read above is kept.
				if (node.isTypeOf("metal"))
				{
					copper = true;
					metal = true;
					
					if (GetString("type", out string tName))
					{
						var ii = IorInfo.FindType(tName);
						if (ii != null)
						{
							sm.DiffuseColor = ii.color;
							sm.ReflectionColor = ii.color;
							sm.SpecularColor = ii.color;
						}
						else
						{
							sm.DiffuseColor = c1.AsSystemColor();
							sm.ReflectionColor = c1.AsSystemColor();
							sm.SpecularColor = c1.AsSystemColor();
						}
					}
				}
				else if (node.isTypeOf("emitter"))
				{
					sm.EmissionColor = c1.AsSystemColor();
				}
				else if (node.isTypeOf(new bella.StringVector{ "glass", "water", "sheet", "urethane", "polypropylene" }))
				{
					metal = false;
					thinShell = true;

					var h1 = c1.ToDisplay().ToEto().ToHSL();
					h1.S = 1.0f;
					c1 = h1.ToColor().ToColor4f();

					sm.Transparency = 0.5;
					sm.DiffuseColor = c1.AsSystemColor();
					sm.TransparentColor = c1.AsSystemColor();
					sm.SpecularColor = System.Drawing.Color.White;

					if (node.isTypeOf("glass"))           ior = node["ior"].asReal();
					else if (node.isTypeOf("water"))      ior = 1.33;
					else if (node.isTypeOf(new bella.StringVector{ "urethane", "polypropylene" })) ior = 1.35;
					else                                   ior = 1.51;

					sm.IndexOfRefraction = ior;
					sm.FresnelIndexOfRefraction = ior;
					// other settings will be overridden later
				}
				else if (node.isTypeOf("quickMaterial"))
				{
					if (GetString("type", out string quickType))
					{
						if (quickType == "diffuse")
						{
							roughness = 0.85;
                        	gloss = 1.0 - roughness;

							thinShell = false;
							metal = false;
							oren = true;
							applyGloss = true;
							useTexture = true;

							sm.DiffuseColor = c1.ToSys();
							sm.SpecularColor = System.Drawing.Color.White;
							sm.ReflectionColor = System.Drawing.Color.White;
							sm.Reflectivity = 0.0;
							sm.ReflectionGlossiness = 0.0;
							sm.TransparentColor = System.Drawing.Color.Black;
							sm.Transparency = 0.0;
						}
						else if (quickType == "metal")
						{
							if (!copperTex)
							{
								var h = c1.ToEto().ToHSL();
								h.S = (h.S * 1.1f).Clamp(0, 1);
								h.L = (h.L * 1.1f).Clamp(0, 1);
								c1 = h.ToColor().ToColor4f();
							}

							thinShell = false;
							metal = true;
							oren = false;
							applyGloss = true;
							useTexture = true;

							sm.AmbientColor = System.Drawing.Color.Black;
							sm.EmissionColor = System.Drawing.Color.Black;

							sm.TransparentColor = System.Drawing.Color.Black;
							sm.FresnelIndexOfRefraction = 1.56;
							sm.FresnelReflections = false;
							sm.Transparency = 0;

							if (colorValid && !copperTex)
							{
								sm.Reflectivity = 1.0 - (0.1 + 0.8 * roughness);
								sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
								sm.RefractionGlossiness = 0.10 + 0.6 * roughness;
								sm.DiffuseColor = bc;
								sm.SpecularColor = bc;
								sm.ReflectionColor = bc;
							}
							else
							{
								sm.Reflectivity = 1.0 - (0.1 + 0.4 * roughness);
								sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
								sm.RefractionGlossiness = 0.10 + 0.6 * roughness;
								sm.DiffuseColor = c1.ToSys();
								sm.SpecularColor = c1.ToSys();
								sm.ReflectionColor = c1.ToSys();
							}

							if (copperTex)
							{
								sm.DiffuseColor = copperColor;
								sm.SpecularColor = copperColor;
								sm.ReflectionColor = copperColor;
							}
						}
						else if (quickType == "plastic")
						{
							// Plastic: reflectivity is 0.05 + specularity × 0.05, so the default
							// 0.5 gives 0.075. Transparency is (translucence − 0.5) × 0.025, so
							// 1.0 gives 0.0125. IOR is fixed at 1.8.
							if (!GetDouble("specularity", out double specularity))
								specularity = 0.5;
							if (!GetDouble("translucence", out double translucence))
								translucence = 0.0;
							var plasticIor = 1.8;

							thinShell = false;
							metal = false;
							applyGloss = false;
							useTexture = true;

							sm.DiffuseColor = c1.ToSys();
							sm.SpecularColor = System.Drawing.Color.White;
							sm.ReflectionColor = System.Drawing.Color.White;
							sm.Reflectivity = 0.05 + specularity * 0.05;
							sm.ReflectionGlossiness = roughness * 0.65;
							sm.TransparentColor = System.Drawing.Color.White;
							sm.Transparency = (translucence - 0.5) * 0.025;
							sm.IndexOfRefraction = plasticIor;
							sm.FresnelIndexOfRefraction = plasticIor;
						}
						else if (quickType == "ceramic")
						{
							// Ceramic: the default specularity of 0.25 gives reflectivity 0.075,
							// reflection glossiness is roughness × 0.65, and IOR is fixed at 2.5.
							if (!GetDouble("specularity", out double specularity))
								specularity = 0.25;
							if (!GetDouble("translucence", out double translucence))
								translucence = 0.0;
							var ceramicIor = 2.5;

							thinShell = false;
							metal = false;
							applyGloss = false;
							useTexture = true;

							sm.DiffuseColor = c1.ToSys();
							sm.SpecularColor = System.Drawing.Color.White;
							sm.ReflectionColor = System.Drawing.Color.White;
							sm.Reflectivity = 0.05 + specularity * 0.1;
							sm.ReflectionGlossiness = roughness * 0.65;
							sm.TransparentColor = System.Drawing.Color.White;
							sm.Transparency = (translucence - 0.5) * 0.015;
							sm.IndexOfRefraction = ceramicIor;
							sm.FresnelIndexOfRefraction = ceramicIor;
						}
						else if (quickType == "gem" || quickType == "glass" || quickType == "liquid" || quickType == "archGlass")
						{
							Color4f specularColor = Color4f.White;
							Color4f reflectionColor = Color4f.White;
							var isFixedGem = false;
							// A gem type found in this table fixes the IOR and base colour. The
							// colour's saturation is doubled, and lightness 0.3 and 0.6 give the
							// specular and reflection colours. "custom" or an unknown name leaves
							// isFixedGem false, so the generic gem rules below apply.
							if (quickType == "gem" && GetString("gemType", out string gemType))
							{
								if (gemType != "custom")
								{
									var gem = new Dictionary<string, Tuple<float, Color4f>>
								    {
								        { "amber",      new Tuple<float, Color4f>(1.546f, new Color4f(1.0f, 0.2086f, 0.0f, 1.0f)) },
								        { "amethyst",   new Tuple<float, Color4f>(1.544f, new Color4f(0.305f, 0.1878f, 0.4678f, 1.0f)) },
								        { "aquamarine", new Tuple<float, Color4f>(1.577f, new Color4f(0.1329f, 0.6105f, 0.402f, 1.0f)) },
								        { "diamond",    new Tuple<float, Color4f>(2.42f, new Color4f(1.0f, 1.0f, 1.0f, 1.0f)) },
								        { "emerald",    new Tuple<float, Color4f>(1.576f, new Color4f(0.0802f, 0.5776f, 0.1878f, 1.0f)) },
								        { "ruby",       new Tuple<float, Color4f>(1.76f, new Color4f(0.9454f, 0.0056f, 0.1144f, 1.0f)) },
								        { "sapphire",   new Tuple<float, Color4f>(1.76f, new Color4f(0.0048f, 0.0844f, 0.491f, 1.0f)) },
								    };

									if (gem.ContainsKey(gemType))
									{
										sm.Reflectivity = 1.0;
										sm.ReflectionGlossiness = 0.1;
										sm.RefractionGlossiness = 0.1;

										c1 = gem[gemType].Item2;
										sm.IndexOfRefraction = gem[gemType].Item1;
										sm.FresnelIndexOfRefraction = gem[gemType].Item1;

										var h = c1.ToEto().ToHSL();
										h.S = (h.S * 2.0f).Clamp(0, 1);
										c1 = h.ToColor().ToColor4f();
										h.L = 0.3f; specularColor = h.ToColor().ToColor4f();
										h.L = 0.6f; reflectionColor = h.ToColor().ToColor4f();
										isFixedGem = true;
									}
								}
							}

							// Glass reshapes the colour with the same HSB rule as the
							// transmittance branch. A non-table gem doubles the saturation and
							// sets lightness to 0.2, with 0.3 and 0.6 for specular and reflection.
							// The ior used here is still 1.51 from the top, since nothing in this
							// branch changes it.
							if (quickType == "glass" || (quickType == "gem" && isFixedGem == false))
							{
								if (quickType == "glass")
								{
									var h = c1.ToEto().ToHSB();
									var h2 = c1.ToEto().ToHSB();
									h.S = (h2.S * 10.0f).Clamp(0, 1);
									h.B = (h2.B * 0.5f);
									c1 = h.ToColor().ToColor4f();
									h2.S = (h2.S * 1.15f).Clamp(0, 1);
									h2.B = (0.5f + h2.B * 0.5f);
									reflectionColor = h2.ToColor().ToColor4f();
								}
								else
								{
									var h = c1.ToEto().ToHSL();
									var h2 = c1.ToEto().ToHSL();
									h.S = (h.S * 2.0f).Clamp(0, 1);

									if (quickType != "diamond")
										h.L = 0.2f;

									c1 = h.ToColor().ToColor4f();
									h.L = 0.3f; specularColor = h.ToColor().ToColor4f();
									h.L = 0.6f; reflectionColor = h.ToColor().ToColor4f();

								}

								useTexture = !copperTex;
								sm.IndexOfRefraction = ior;
								sm.FresnelIndexOfRefraction = ior;
								// Glass reflectivity falls with roughness, 1 − (0.1 + 0.5r), so r
								// 0.2 gives 0.8. Gems use a constant 0.8.
								sm.Reflectivity = quickType == "glass" ? 1.0 - (0.1 + 0.5 * roughness) : 0.8;
								sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
								sm.RefractionGlossiness = 0.10 + 0.6 * roughness;
							}
							else if (quickType == "liquid")
							{
								sm.Reflectivity = 0.8;
                        		sm.ReflectionGlossiness = 0.1;
                        		sm.RefractionGlossiness = 1;
								sm.IndexOfRefraction = 1.33;
								sm.FresnelIndexOfRefraction = 1.33;
							}
							else if (quickType == "archGlass")
							{
								// Arch glass: IOR from its own field, or else 1.51. The specular
								// colour is 0.7 × (1 − w) × colour + 0.3 × w × film colour,
								// clamped. A white colour with w 0 gives 0.7 grey; w 1 gives 0.3 ×
								// film colour.
								if (!GetDouble("archGlassIor", out double archGlassIor))
									archGlassIor = ior;
								if (!GetDouble("archGlassFilmWeight", out double archGlassFilmWeight))
									archGlassFilmWeight = 0.0;
								if (!GetColor("archGlassFilmColor", out Color4f archGlassFilmColor))
									archGlassFilmColor = Color4f.White;

								specularColor = Color4f.FromArgb(1,
								                                 (0.7f * (1.0f - ((float) archGlassFilmWeight)) * c1.R + 0.3f * ((float) archGlassFilmWeight) * archGlassFilmColor.R).Clamp(0, 1),
								                                 (0.7f * (1.0f - ((float) archGlassFilmWeight)) * c1.G + 0.3f * ((float) archGlassFilmWeight) * archGlassFilmColor.G).Clamp(0, 1),
								                                 (0.7f * (1.0f - ((float) archGlassFilmWeight)) * c1.B + 0.3f * ((float) archGlassFilmWeight) * archGlassFilmColor.B).Clamp(0, 1));
								reflectionColor = specularColor;

								sm.Reflectivity = 0.8;
                        		sm.ReflectionGlossiness = 0.1;
                        		sm.RefractionGlossiness = 1;
								sm.IndexOfRefraction = archGlassIor;
								sm.FresnelIndexOfRefraction = archGlassIor;
							}
							else
							{
								sm.Reflectivity = 0.8;
                        		sm.ReflectionGlossiness = 0.1;
                        		sm.RefractionGlossiness = 1;
								sm.IndexOfRefraction = ior;
								sm.FresnelIndexOfRefraction = ior;
							}

							// Common ending for every transparent quick type: thin shell, no gloss
							// override, transparency 0.6, and the chosen colours.
							thinShell = true;
							metal = false;
							applyGloss = false;

							sm.DiffuseColor = c1.AsSystemColor();
							sm.SpecularColor = specularColor.AsSystemColor();
							sm.ReflectionColor = reflectionColor.AsSystemColor();
							sm.TransparentColor = c1.AsSystemColor();
							sm.Transparency = 0.6;
						}
						else if (quickType == "emitter")
						{
							thinShell = false;
							metal = false;
							applyGloss = false;
							useTexture = true;

							sm.Reflectivity = 0.0;
							sm.ReflectionGlossiness = 0.0;

							sm.DiffuseColor = c1.AsSystemColor();
							sm.SpecularColor = System.Drawing.Color.White;

							sm.TransparentColor = c1.AsSystemColor();
							sm.Transparency = 0.5;
						}
						else if (quickType == "leaf")
						{
							// Leaf: reflectivity is (ior − 1) × 0.01 + 0.1 × gloss, so ior 1.51
							// and gloss 0.15 give about 0.02. Transparency is (translucence − 0.5)
							// × 0.2, so translucence 1 gives 0.1.
							if (!GetDouble("translucence", out double translucence))
								translucence = 0.25;

							thinShell = false;
							metal = false;
							applyGloss = false;
							useTexture = true;

							sm.Reflectivity = (ior - 1.0) * 0.01 + 0.1 * gloss;
							sm.ReflectionGlossiness = roughness * 0.45;
							sm.RefractionGlossiness = roughness * 0.45;

							sm.DiffuseColor = c1.AsSystemColor();
							sm.SpecularColor = System.Drawing.Color.White;
							sm.TransparentColor = c1.AsSystemColor();
							sm.Transparency = (translucence - 0.5) * 0.2;
							sm.IndexOfRefraction = ior;
							sm.FresnelIndexOfRefraction = ior;
						}
					}
				}
				else
				{
					sm.DiffuseColor = c1.AsSystemColor();
					sm.SpecularColor = System.Drawing.Color.White;
				}

				// Textures are attached only when the chosen type set useTexture. Both calls pass
				// the same arguments, so AssignTexture picks the render texture before the node
				// path.
				if (useTexture && (tex != null))
				{
					AssignTexture(sm, tex, texInput, string.Empty, forDataOnly, doc);
				}
				else if (useTexture && texInput.isPath())
				{
					AssignTexture(sm, tex, texInput, string.Empty, forDataOnly, doc);
				}
			}

			// advanced refl/gloss controls override for PBR interfaces
			if ((applyGloss && (principled || node.hasInput("roughness"))) || node.isTypeOf("orenNayar"))
			{
				var useSpec = false;
				double specRoughness = 0.0;
				double specWeight = 0.0;
				var specIor = 1.35;

				if (!principled)
				{
					var si = (Child("layer") ?? Child("topcoat"));
					if (si != null)
					{
						useSpec = true;

						if (GetDouble("surfaceOpacity", out specWeight, si))
							specWeight *= 0.01;
						if (GetDouble("roughness", out specRoughness, si))
							specRoughness *= 0.01;
						if (!GetDouble("ior", out specIor, si))
							specIor = 1.35;
					}
					else if (node.hasInput("layer", bella.AttrType.Node))
					{
						var topCoat = node["layer"].asNode();
						if (topCoat)
						{
							useSpec = true;

							specWeight = topCoat["surfaceOpacity"].asReal() * 0.01;
							specRoughness = topCoat["roughness"].asReal() * 0.01;
							specIor = topCoat["ior"].asReal();
						}
					}
				}
				else
				{
					useSpec = true;

					if (!GetDouble("specular.weight", out specWeight))
						specWeight = 0;
					if (GetDouble("specular.roughness", out specRoughness))
						specRoughness *= 0.01;

					if (!GetDouble("specular.ior", out specIor))
						specIor = 1.35;
				}

				if (useSpec)
				{
					roughness = roughness.Clamp(0, 1);
					gloss = 1.0 - roughness;

					specWeight = specWeight.Clamp(0, 1);
					specRoughness = specRoughness.Clamp(0, 1);

					// Blends the coat into the base by weight. Weight 0.5, coat roughness 0.2 and
					// base roughness 0.6 give 0.4; coat IOR 1.35 and base IOR 1.51 give 1.43.
					var specRoughnessCombined = specWeight * specRoughness + (1.0 - specWeight) * roughness;
					var specIorCombined = specWeight * specIor + (1.0 - specWeight) * ior;

					if (specWeight > 0.0)
					{
						if (principled)
						{
							// Glossiness follows whichever is shinier, the metallic term or the
							// coat. With a metallic term of 0.75 and a coat term of 0.5 × 0.8 =
							// 0.4, actualBase is 0.25, so glossiness is 0.275 and reflectivity is
							// 0.35 × 0.05 + 0.075 = 0.0925. The specular colour blends diffuse
							// with white: metallic 0 keeps 10% diffuse, and metallic 1 keeps all
							// of it.
							var metallicRough = baseWeight * metallic * (1.0 - metallicRoughness);

							var thinShellRough = specWeight * (1.0 - specRoughness);

							var noBase = Math.Max(metallicRough, thinShellRough);
							var actualBase = 1.0 - noBase;

							sm.IndexOfRefraction = specIor;
							sm.FresnelIndexOfRefraction = specIor;

							double intensB = 0.1 + metallic * 0.9;

							var specColor2 = Color.FromArgb((byte) (sm.DiffuseColor.R * intensB + 255 * (1.0 - intensB)),
							                                (byte) (sm.DiffuseColor.G * intensB + 255 * (1.0 - intensB)),
							                                (byte) (sm.DiffuseColor.B * intensB + 255 * (1.0 - intensB)));

							sm.ReflectionColor = sm.SpecularColor = specColor2;

							sm.ReflectionGlossiness = 0.10 + 0.7 * actualBase;
							sm.RefractionGlossiness = 0.10 + 0.7 * actualBase;
							sm.Reflectivity = (specIor - 1.0) * 0.05 + 0.1 * (1.0 - actualBase);
						}
						else if (!thinShell)
						{
							sm.Reflectivity = (specIor - 1.0) * 0.10 + 0.25 * gloss;

							sm.IndexOfRefraction = specIor;
							sm.FresnelIndexOfRefraction = specIor;

							sm.ReflectionGlossiness = 0.10 + 0.6 * specRoughnessCombined;
							sm.RefractionGlossiness = 0.10 + 0.6 * specRoughnessCombined;

							if (metal)
							{
								// Metals recompute the blend. Weight 1, coat roughness 0.2 and
								// roughness 0.6 give 0.1 + 0.24 = 0.34, so reflectivity is 0.8 −
								// 0.272 = 0.528.
								specRoughnessCombined = ((0.1 + 0.4 * specWeight) * specRoughness) + (0.4 + 0.1 * (1.0 - specWeight)) * roughness;
								sm.Reflectivity = (0.8 - 0.8 * specRoughnessCombined);
							}
						}
						else // trans
						{
							sm.Reflectivity = (specIorCombined - 1.0) * 0.10 + 0.5 * (1.0 - specRoughnessCombined);

							sm.IndexOfRefraction = specIorCombined;
							sm.FresnelIndexOfRefraction = specIorCombined;

							sm.ReflectionGlossiness = 0.10 + 0.6 * specRoughnessCombined;
							sm.RefractionGlossiness = 0.10 + 0.6 * specRoughnessCombined;
						}
					}
					else // no spec weight
					{
						if (principled)
						{
							sm.Reflectivity = 1.0 - (0.1 + 0.4 * roughness);

							var gl = 0.1 + 0.6 * roughness;
							sm.ReflectionGlossiness = gl;
							sm.RefractionGlossiness = gl;
							sm.ReflectionColor = sm.DiffuseColor;
							sm.SpecularColor = sm.DiffuseColor;
						}
						else if (metal)
						{
							// Without a coat, copper halves roughness's effect: r 0.4 gives (1 −
							// 0.2) × 0.6 = 0.48 for copper and 0.36 for other metals.
							sm.Reflectivity = (1.0 - (copper ? roughness * 0.5 : roughness)) * 0.6;
							sm.ReflectionColor = sm.DiffuseColor;
							sm.SpecularColor = sm.DiffuseColor;
							sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
							sm.RefractionGlossiness = 0.10 + 0.6 * roughness;
						}
						else if (thinShell)
						{
							sm.IndexOfRefraction = ior;
							sm.FresnelIndexOfRefraction = ior;

							sm.Reflectivity = (ior - 1.0) * 0.1 + 0.5 * gloss;
							sm.ReflectionGlossiness = 0.10 + 0.6 * roughness;
							sm.RefractionGlossiness = 0.10 + 0.6 * roughness;
						}
						else if (oren)
						{
							// At Oren-Nayar's fixed roughness of 0.85, reflectivity is 0.15 × 0.8
							// = 0.12 and reflection glossiness is 0.68.
							sm.Reflectivity = (1.0 - (copper ? roughness * 0.5 : roughness)) * 0.8;
							// set glossiness based on roughness
							sm.ReflectionGlossiness = roughness * 0.8;

							// use final color - works better in viewport for 
							// highlights without impacting final render
							sm.ReflectionColor = sm.DiffuseColor;
							sm.SpecularColor = sm.DiffuseColor;
						}
						else // no type match, use some defaults
						{
							sm.Reflectivity = 0.05;
							sm.RefractionGlossiness = 0.5;

							sm.ReflectionColor = System.Drawing.Color.White;
							sm.SpecularColor = System.Drawing.Color.White;
						}
					}
				}
			}

			// Fixed per-type settings applied after every earlier step, so for these node types
			// they override the reflectivity, IOR and transparency chosen above.
			if (node.isTypeOf("water"))
			{
				sm.Transparency = 0.6;
				sm.IndexOfRefraction = ior;
				sm.FresnelIndexOfRefraction = ior;
				sm.Reflectivity = 0.8;
				sm.RefractionGlossiness = 0.5;
			}
			else if (node.isTypeOf("glass"))
			{
				sm.Transparency = 0.6;
				sm.IndexOfRefraction = ior;
				sm.FresnelIndexOfRefraction = ior;
				sm.Reflectivity = 0.8;
				sm.ReflectionGlossiness = 0.1 + roughness * 0.9;
			}
			else if (node.isTypeOf("urethane"))
			{
				if (!GetDouble("translucence", out double translucence))
					translucence = 0.25;

				// auto-control weight
				sm.Transparency = 0.3 + (translucence - 0.5) * 0.2;
				sm.IndexOfRefraction = ior;
				sm.FresnelIndexOfRefraction = ior;
				sm.Reflectivity = (ior - 1.0) * 0.01 + 0.1 * gloss;
				sm.RefractionGlossiness = 0.5 + roughness * 0.5;
			}
			else if (node.isTypeOf("polypropylene"))
			{
				if (!GetDouble("transparency", out double transparency))
					transparency = 0.0;

				// With the default transparency of 0, the result is 0.3 − 0.1 = 0.2.
				sm.Transparency = 0.3 + (transparency - 0.5) * 0.2;
				sm.IndexOfRefraction = ior;
				sm.FresnelIndexOfRefraction = ior;
				sm.Reflectivity = (ior - 1.0) * 0.01 + 0.15;
				sm.RefractionGlossiness = 0.5;
			}
			else if (node.isTypeOf("plastic"))
			{
				if (!GetDouble("specularity", out double specularity))
					specularity = 0.5;

				var plasticIor = 1.8;
				sm.IndexOfRefraction = plasticIor;
				sm.FresnelIndexOfRefraction = plasticIor;
				sm.Reflectivity = 0.05 + specularity * 0.05;
				sm.ReflectionGlossiness = 0.10 + roughness * 0.9;
				sm.ReflectionColor = System.Drawing.Color.White;
			}
			else if (node.isTypeOf("ceramic"))
			{
				if (!GetDouble("specularity", out double specularity))
					specularity = 0.25;

				var ceramicIor = 2.5;
				sm.IndexOfRefraction = ceramicIor;
				sm.FresnelIndexOfRefraction = ceramicIor;
				sm.Reflectivity = 0.05 + specularity * 0.1;
				sm.ReflectionGlossiness = 0.15 + roughness * 0.85;
				sm.ReflectionColor = System.Drawing.Color.White;
			}

			// if alpha texture supplied, override transparency
			if (node.hasInput("opacity"))
			{
				var texExists2 = GetBool("opacity_od", out bool ok) && ok;
				var tex = texExists2 ? null : BellaTexture.FindRenderTexture(Child("opacity"), true, doc);
				if (tex != null)
				{
					var genType = (forDataOnly || SkipTexturePreviews)
						? Rhino.Render.RenderTexture.TextureGeneration.Skip
						: Rhino.Render.RenderTexture.TextureGeneration.Disallow;

					var simulatedTexture = tex.SimulatedTexture(genType, -1, null);
					sm.SetTransparencyTexture(simulatedTexture.Texture());
				}
				else if (GetDouble("opacity", out double o))
					sm.Transparency = 1.0 - (1.0 - sm.Transparency) * (o * 0.01);
			}

			RenderContent Child(string key) => rc.FindChild(key);

			string PbrColorPath() => (rc as BellaMaterial)?.GetPbrColorPath() ?? string.Empty;

			// Reads a public instance "Prototype" property by reflection, so any content type that
			// exposes one can act as a value source. It then resolves a blend to its first
			// connected material and follows any chain of "refNode" links.
			bool TryGetPrototype(RenderContent content, out bella.Node outNode)
			{
				outNode = null;
				if (content == null) return false;

				var prop = content.GetType().GetProperty("Prototype", BindingFlags.Instance | BindingFlags.Public);
				if (prop != null)
				{
					var found = prop.GetValue(content) as bella.Node;
					if (found != null)
					{
						outNode = found;
						if (outNode?.isTypeOf("blendMaterial") ?? false)
						{
							var materials = outNode["materials"];
							for (uint i = 0; i < materials.inputCount(); i++)
								if (materials[i]["material"].asNode())
								{
									outNode = materials[i]["material"].asNode();
									break;
								}
						}
						while (outNode?.isTypeOf("refNode") ?? false)
							outNode = outNode["node"].asNode();
						return true;
					}
				}
				return false;
			}

			// For reference materials, this first reads the input from rc2's prototype (or the
			// resolved node) through findInput and converts linear to sRGB. Otherwise it reads
			// rc2's fields, or rc's fields when rc2 or its Fields is null. If rc2's fields are
			// present but lack the key, the result is false and rc's fields are not tried.
			bool GetColor(string inputPath, out Color4f outColor, RenderContent rc2 = null)
			{
				outColor = default(Color4f);
				if (useNode)
				{
					if (!TryGetPrototype(rc2, out bella.Node source)) source = node;
					var input = findInput(source, inputPath);
					if (input)
					{
						outColor = input.asRgba().ToColor4f().LinearToSrgb();
						return true;
					}
				}
				return rc2?.Fields?.TryGetValue(inputPath, out outColor) ?? fields.TryGetValue(inputPath, out outColor);
			}

			// Same lookup order as GetColor. Values read from nodes are not converted, so callers
			// apply the same 0.01 scaling whether a value came from a node or a field.
			bool GetDouble(string inputPath, out double outDouble, RenderContent rc2 = null)
			{
				outDouble = 0.0;
				if (useNode)
				{
					if (!TryGetPrototype(rc2, out bella.Node source)) source = node;
					var input = findInput(source, inputPath);
					if (input)
					{
						outDouble = input.asReal();
						return true;
					}
				}
				return rc2?.Fields?.TryGetValue(inputPath, out outDouble) ?? fields.TryGetValue(inputPath, out outDouble);
			}

			bool GetString(string inputPath, out string outString, RenderContent rc2 = null)
			{
				outString = null;
				if (useNode)
				{
					if (!TryGetPrototype(rc2, out bella.Node source)) source = node;
					var input = findInput(source, inputPath);
					if (input)
					{
						outString = input.asString();
						return true;
					}
				}
				return rc2?.Fields?.TryGetValue(inputPath, out outString) ?? fields.TryGetValue(inputPath, out outString);
			}

			// An input found on the node counts as true even when it is not boolean. An existing
			// "_od" meta input therefore marks its slot as overridden.
			bool GetBool(string inputPath, out bool outBool, RenderContent rc2 = null)
			{
				outBool = false;
				if (useNode)
				{
					if (!TryGetPrototype(rc2, out bella.Node source)) source = node;
					var input = findInput(source, inputPath);
					if (input)
					{
						outBool = input.isBool() ? input.asBool() : true;
						return true;
					}
				}
				return rc2?.Fields?.TryGetValue(inputPath, out outBool) ?? fields.TryGetValue(inputPath, out outBool);
			}

			// Multiplies each channel by the factor and clamps it to [0, 1], keeping alpha: (0.8,
			// 0.4, 0.2) × 2 gives (1, 0.8, 0.4).
			Color4f ScaleColor(Color4f color, double factor)
			{
				var red = ((float)Math.Min(color.R * factor, 1.0)).Clamp(0f, 1f);
				var green = ((float)Math.Min(color.G * factor, 1.0)).Clamp(0f, 1f);
				var blue = ((float)Math.Min(color.B * factor, 1.0)).Clamp(0f, 1f);
				return Color4f.FromArgb(color.A, red, green, blue);
			}

			// Linear interpolation from x to y per channel with x's alpha. The factor is not
			// clamped, but each resulting channel is clamped to [0, 1].
			Color4f MixColor(Color4f x, Color4f y, double factor)
			{
				var red = (float)(x.R * (1.0 - factor) + y.R * factor).Clamp(0.0, 1.0);
				var green = (float)(x.G * (1.0 - factor) + y.G * factor).Clamp(0.0, 1.0);
				var blue = (float)(x.B * (1.0 - factor) + y.B * factor).Clamp(0.0, 1.0);
				return Color4f.FromArgb(x.A, red, green, blue);
			}
		}
        #region Lookup

        /// <summary>
        /// Maps a content to the document material it stands for; only RenderMaterials with a
        /// non-blank name are searched. A case-insensitive name match wins when it is unique. Among
        /// several matches, the one with the same RenderHash wins, or else the first. Otherwise it
        /// tries the top-level parent with a live pointer and the same hash, then any document
        /// material with the same hash. Failing all of these, it returns the input material.
        /// </summary>
        internal static RenderMaterial FindRenderMaterial(RenderContent rc, bool searchByName, RhinoDoc doc = null)
        {
            var renderMat = rc as RenderMaterial;

            if (renderMat != null && !string.IsNullOrWhiteSpace(renderMat.Name))
            {
                if (searchByName && doc != null)
                {
                    var all = doc.RenderMaterials.Where(x => Extensions.CompareNoCase(x.Name, renderMat.Name) == 0).ToList();
                    if (all.Count == 1)
                        return all.First();
                    if (all.Count > 1)
                    {
                        var mats = all.FirstOrDefault(x => x.RenderHash == renderMat.RenderHash);
                        if (mats != null)
                            return mats;
                        return all.FirstOrDefault();
                    }
                }

                var parentMaterial = rc?.TopLevelParent as RenderMaterial;
                if (parentMaterial != null && parentMaterial.CppPointer != IntPtr.Zero && parentMaterial.RenderHash == rc.RenderHash)
                    return parentMaterial;

                if (doc != null && renderMat != null)
                    foreach (var m in doc.RenderMaterials)
                        if (m.RenderHash == renderMat.RenderHash)
                            return m;

                return renderMat;
            }

            return renderMat;
        }

        /// <summary>
        /// The second call receives rc cast to RenderMaterial, which is null once the first cast
        /// has failed. The result is therefore true exactly when rc is a RenderMaterial.
        /// </summary>
        internal static bool IsRenderMaterial(RenderContent rc, RhinoDoc doc = null)
		{
			var bm = rc as RenderMaterial;
			if (bm != null) return true;

			var renderMat = FindRenderMaterial(rc as RenderMaterial, true, doc);
			if (renderMat != null) return true;

			return false;
		}

		internal static BellaMaterial FindBellaMaterial(RenderContent rc, RhinoDoc doc = null)
		{
			return FindRenderMaterial(rc, true, doc) as BellaMaterial;
		}

		internal static bool IsBellaMaterial(RenderContent rc, RhinoDoc doc = null)
		{
			return FindRenderMaterial(rc, true, doc) is BellaMaterial;
		}

		/// <summary>
		/// Returns the found Bella content only when its prototype is not a "material", so textures
		/// and other helper contents pass and true materials give null.
		/// </summary>
		internal static BellaMaterial FindBellaMaterialRelated(RenderContent rc, RhinoDoc doc = null)
		{
			var bm = FindRenderMaterial(rc, true, doc) as BellaMaterial;
			if (bm?.Prototype.isTypeOf("material") == true)
				return null;
			return bm;
		}

		internal static bool IsBellaMaterialRelated(RenderContent rc, RhinoDoc doc = null)
		{
			return FindBellaMaterialRelated(rc, doc) != null;
		}
        #endregion
    }
}
