/*
 * Builds an Eto section for a BellaRefMaterial in Rhino's content editor. The constructor creates
 * a table with one starting expander and hands the section to the caller's func. The func fills it
 * through AddHeader, AddInputUI and AddControlRow, each of which adds to the current expander. A
 * NodePanel and a final stretch row go in after that. OnDataChanged reads the "node", "dir",
 * "file", "ext" and "previews" fields of the first selected matching content into the controls
 * registered under those keys. Height bookkeeping is turned off on Rhino versions above 7 and on
 * macOS.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using Rhino.UI.Controls;
using System.Collections.Generic;
using System.Linq;

namespace bella_rhino
{
	class RefMaterialSection : CustomSection, System.IDisposable
	{
		string _caption = "Ref Material";
		UI.TableLayout _outerTable = null;
		UI.Expander _currentExpander = null;
		List<UI.Expander> _expanders = new List<UI.Expander>();

		/// <summary>
		/// Keyed by Types.ContentKey(input). AddInputUI refuses a second input with the same key.
		/// </summary>
		public Dictionary<string, UI.AttrUI> AttrUIs = new Dictionary<string, UI.AttrUI>();
		public Dictionary<string, UI.ControlRow> Ctrls = new Dictionary<string, UI.ControlRow>();

        bool _needHeight = true;

        void debugout(string s)
        {
		}

        public override LocalizeStringPair Caption => new LocalizeStringPair(_caption, _caption);
		public IContent RenderContent { get; private set; }

		/// <summary>
		/// Keeps only items whose exact runtime type matches RenderContent's, so subclasses are
		/// left out. If RenderContent is null, nothing matches.
		/// </summary>
		public List<Rhino.Render.RenderContent> Selection(bool forWrite, bool autoChangeBracket)
		{
			var selection = new List<Rhino.Render.RenderContent>();
			var collection = ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection, forWrite, autoChangeBracket) as Rhino.Render.RenderContentCollection;
			if (collection == null)
				return selection;
			foreach (var item in collection)
				if (item.GetType() == RenderContent?.GetType())
					selection.Add(item as Rhino.Render.RenderContent);
			return selection;
		}

		public List<Rhino.Render.RenderContent> Selection(bool forWrite) => Selection(forWrite, false);

		public Rhino.Render.RenderContentCollection ContentSelection(bool forWrite, bool autoChangeBracket)
		{
			return ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection, forWrite, autoChangeBracket) as Rhino.Render.RenderContentCollection;
		}

		public bool SetSelection(Rhino.Render.RenderContentCollection collection)
		{
			if (ViewModel == null)
				return false;
			var current = ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection, true, false) as Rhino.Render.RenderContentCollection;
			if (current == null)
				return false;
			current.Clear();
			// A null collection makes the comparison false, so the current selection is only
			// cleared.
			if (collection?.Count() > 0)
				current.Add(collection);
			ViewModel.Commit(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection);
			return true;
		}

		public BellaRefMaterial Page { get; private set; }
		public bool PageDisposing { get; set; } = false;

		public void AddHeader(string text, bool expandable)
		{
			// This list is always empty, so every new header starts expanded.
			var expanded = new List<string>();
			_currentExpander = new UI.Expander(text, null, expandable, false);
			_currentExpander.IsExpanded = !expanded.Contains(text);
			_currentExpander.Expanded += (s, e) => { UpdateHeight(); };
			_currentExpander.Collapsed += (s, e) => { UpdateHeight(); };
			_outerTable.Rows.Add(_currentExpander);
			_expanders.Add(_currentExpander);
		}

		public UI.AttrUI AddInputUI(bella.Input input,
			System.Action<UI.AttrUI> onBrowse = null,
			System.Action<UI.AttrUI> onClear = null,
			System.Action<UI.AttrUI> onChange = null)
		{
			var key = Types.ContentKey(input);

			// On a duplicate key it logs the error and returns null, leaving the first
			// registration in place.
			if (AttrUIs.ContainsKey(key))
			{
				bella.bella.logError("Duplicate input name '" + input.name() + "' found in node type " + input.node().type() + ".");
				return null;
			}
			
			var ctrl = new UI.AttrUI(input, null, null, null, null, false, onBrowse, onClear, onChange, "");

			// An AttrUI without a control is still returned but is never registered, so FindAttrUI
			// will not find it.
			if (ctrl.Ctrl != null)
			{
				AttrUIs.Add(key, ctrl);
				_currentExpander.CurrentRows.Add(ctrl.Row);
			}
			return ctrl;

		}

		public void AddControlRow(string key, UI.ControlRow row)
		{
			// Dictionary.Add throws on a duplicate key, unlike AddInputUI, which logs instead.
			Ctrls.Add(key, row);
			_currentExpander.CurrentRows.Add(row.Row);
		}

		public void AddSeparator()
		{
			_currentExpander.AddSeparator(4);
		}

		public void AddLabel()
		{
			_currentExpander.AddSeparator(4);
		}

		public void AddFinalStretch()
		{
			_outerTable.Rows.Add(new Label());

		}

		public RefMaterialSection(BellaRefMaterial content, string caption, System.Action<RefMaterialSection> func)
		{
			try
			{
				// Height tracking runs only on Rhino 7 or earlier, and not on macOS.
				if (Rhino.RhinoApp.Version.Major > 7 || util.OnMacOS())
					_needHeight = false;
				RenderContent = content;
				_caption = caption;
				Page = content;

				this.Padding = Padding.Empty;

				// Rows that func adds before its first AddHeader call land in this starting
				// expander.
				_currentExpander = new UI.Expander("Ref Material", null, false, false);
				_currentExpander.Expanded += (s, e) => UpdateHeight();
				_currentExpander.Collapsed += (s, e) => UpdateHeight();
				_expanders.Add(_currentExpander);
				_outerTable = new UI.TableLayout { Spacing = Size.Empty, Padding = Padding.Empty, Rows = { _currentExpander } };
				this.Content = _outerTable;

				// This must run after _outerTable exists, since AddHeader adds rows to it. It runs
				// before the node panel is added, so the caller's rows appear above the node
				// panel.
				func(this);

				// Passes 0 as the document serial number when the content has no document.
				_nodePanel = new NodePanel(content.Doc?.RuntimeSerialNumber ?? 0, true) { Padding = Padding.Empty };
				_nodePanel.HeightUpdated += (s, e) => UpdateHeight();
				_outerTable.Rows.Add(_nodePanel.RelatedStack);
				_outerTable.Rows.Add(new Panel() { Padding = new Padding(0, 0, 0, 0), Content = _nodePanel.AttrsPanel });
				AddFinalStretch();

				// Expanders that received no rows lose their padding so they take up no space.
				foreach (var ex in _expanders)
					if (ex.CurrentRows.Count == 0)
						ex.ClearPadding();

				UpdateHeight();
				DataChanged += OnDataChanged;
				this.SizeChanged += OnSizeChanged;
				content.NodeNameUpdated += (s, e) => UpdateNodeUI();
			}
			catch(System.Exception ex)
			{
				// On an exception the section stays only partly built and the error is just
				// logged.
				bella.bella.logError($"{ex}");
			}
		}


		private NodePanel _nodePanel = null;

		private void OnSizeChanged(object sender, System.EventArgs e)
		{
			UpdateTextboxWidths();
		}

		bool _disposed = false;
		/// <summary>
		/// _disposed also makes FindAttrUI and FindControlRow return null, and makes UpdateHeight
		/// and OnLoadComplete do nothing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_disposed = true;

				if (disposing)
				{
					AttrUIs.Clear();
				}
			}
			base.Dispose(disposing);
		}

		public void UpdateNodeUI()
		{
			if (AttrUIs.TryGetValue("node", out var attr))
				attr.UpdateLinkText();
		}


		void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e)
		{
			// When several matching items are selected, only the first one is shown.
			var item = Selection(false)?.FirstOrDefault();

			// With no selection or no fields, the node link, the path text and the node panel are
			// all reset to empty.
			if (item?.Fields == null)
			{
				if (AttrUIs.TryGetValue("node", out var node))
					node.LinkTo(bella.Node.Empty);

				if (AttrUIs.TryGetValue("ext", out var ext))
					ext.SetString(string.Empty);

				_nodePanel.LoadNode(bella.Node.Empty, true, false);
			} else
			{
				if (AttrUIs.TryGetValue("node", out var node))
				{
					if (item.Fields.SafeGet("node", out string nodeStr))
					{
						bool reload = false;
						// The node is reloaded only when the stored id differs from the id of the
						// panel's top-level node. For example, if the field holds "abc" and the
						// panel already shows "abc", nothing is reloaded.
						if (_nodePanel.TopLevelNode?.id() != nodeStr)
							reload = true;

						if (reload)
						{
							var scene = PlugIn.GetScene(null);
							var other = scene.findNode(nodeStr);
							node.LinkTo(other);

							// When findNode gives a node that tests false, the link text tells
							// apart an empty id from an id that was not found.
							if (!other)
							{
								if (string.IsNullOrWhiteSpace(nodeStr))
									node.SetLinkText("select node");
								else
									node.SetLinkText("not found: " + nodeStr);
							}

							if (_nodePanel.TopLevelNode != other)
								_nodePanel.LoadNode(other, true, false);
						}
					}
					else
					{
						node.LinkTo(bella.Node.Empty);
						_nodePanel.LoadNode(bella.Node.Empty, true, false);
					}
				}


				if(AttrUIs.TryGetValue("ext", out var ext))
                {
					if (item.Fields.SafeGet("dir", out string dir)
						&& item.Fields.SafeGet("file", out string file)
						&& item.Fields.SafeGet("ext", out string fileext))
					{
						// The path is dir joined with file plus ext. For example, file "b" and ext
						// ".png" give "b.png" under dir.
						ext.SetString(bella.fs.Path.join(new string[] { dir, file + fileext }));
					} else
					{
						ext.SetString(string.Empty);
					}
				}

				if (AttrUIs.TryGetValue("previews", out var previewsAttr))
				{
					if (item.Fields.SafeGet("previews", out bool haspreviews) && haspreviews)
						previewsAttr.SetBool(true);
					else
						previewsAttr.SetBool(false);
				}
			}

			UpdateHeight();
		}

		protected override void OnLoadComplete(System.EventArgs e)
		{
			if (_disposed)
				return;
			// Passes null event args, which OnDataChanged does not read.
			OnDataChanged(this, null);
			base.OnLoadComplete(e);
		}



		/// <summary>
		/// Guards against re-entry, since the node panel's HeightUpdated event calls UpdateHeight
		/// again.
		/// </summary>
		bool updatingHeight = false;
		public override void UpdateHeight()
		{
			if (_disposed || !_needHeight || updatingHeight)
				return;

			try
			{
				this.SuspendLayout();
				updatingHeight = true;
				_nodePanel?.UpdateHeight(false);

				// The height is a fixed 110 plus the node panel's height after that panel has
				// recomputed its own.
				_totalHeight = 110;
				_totalHeight += _nodePanel?.Height ?? 0;

				UpdateTextboxWidths();

				debugout($"refmaterial height: {_totalHeight}");
			}
			catch (System.Exception ex)
			{
				bella.bella.logError($"{ex}");
			}
			finally
			{
				this.ResumeLayout();
				updatingHeight = false;
			}
		}

		public void UpdateTextboxWidths()
		{
			// Widths are adjusted only on Rhino 7 or earlier, and only once the section has a
			// positive width.
			if (Rhino.RhinoApp.Version.Major > 7 || Width <= 0)
				return;

			foreach (var pair in AttrUIs)					
				pair.Value?.UpdateTextboxWidth(Width);

			_nodePanel?.UpdateTextboxWidths(Width);
		}

		public UI.AttrUI FindAttrUI(bella.Input input)
		{
			if (_disposed)
				return null;
			return AttrUIs.TryGetValue(Types.ContentKey(input), out var r) ? r : null;
		}

		public UI.ControlRow FindControlRow(string key)
		{
			if (_disposed)
				return null;
			return Ctrls.TryGetValue(key, out var r) ? r : null;
		}

		public void ShowHeader(string text, bool show)
		{
			// Only the first expander with matching text is changed; if none matches, nothing
			// happens.
			var expander = _expanders.FirstOrDefault(x => x.Text == text);
			if (expander != null)
				expander.Visible = show;
		}



	}
}
