/*
 * Builds and maintains the attribute editor for one Rhino document's bella scene. Either the
 * constructor (when render content is hosted) or the OnLoad/OnLoadComplete pair subscribes to a
 * SceneObserver and places the attribute table into _attrsPanel. LoadNode is the central rebuild.
 * It records the selection, refreshes the row of related-node buttons, clears the control maps,
 * and walks the node's layout tree or its raw inputs through AddLayout, AddInput and AddControl.
 * Each expander these add receives the controls that follow it. Scene callbacks use the maps
 * filled during that walk to refresh single controls, or reload the node when inputs are added or
 * removed. The panel's reported height is computed by hand in UpdateHeight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using bella_rhino;

namespace bella_rhino
{
  partial class NodePanel : Panel, IDisposable, ICustomUI
  {
    /// <summary>
    /// Node types listed here are left out of browse menus and pickers, together with abstract and
    /// internal nodes (see IgnoreNode).
    /// </summary>
    public static readonly bella.StringVector IgnoredNodeTypes = new bella.StringVector{"global", "state", };
    public static bool IgnoreNode(bella.Node node) => node.isAbstract() || node.isInternal() || node.isTypeOf(IgnoredNodeTypes);

    const int s_menuItemImageSize = 32;
    const int s_treeItemImageSize = 24;
    bool _disposed = false;

    /// <summary>
    /// Serial of the Rhino document this panel edits; it is fixed at construction and used to look
    /// up the scene in ObserveScene.
    /// </summary>
    readonly uint _docSerial = 0u;
    /// <summary>
    /// Replaced by the document's scene in ObserveScene and set to null on dispose, so code that
    /// reaches the scene relies on observation having started first.
    /// </summary>
    bella.Scene _scene = new bella.Scene();
    /// <summary>
    /// The node whose attributes are currently built into the panel; compared in LoadNode to skip
    /// needless rebuilds.
    /// </summary>
    bella.Node _selectedNode = bella.Node.Empty;
    /// <summary>
    /// Root of the related-node button row; UpdateRelated draws nothing while this is empty.
    /// </summary>
    bella.Node _topLevelNode = bella.Node.Empty;
    bool _showingTopLevel = false;
    SceneObserver _sceneObserver = new SceneObserver();
    StackLayout _relatedStack = new StackLayout { Orientation = Orientation.Horizontal };

    Panel _attrsPanel = new Panel{ Padding = new Padding(0) };
    UI.TableLayout _outerTable = new UI.TableLayout();
    /// <summary>
    /// Expanders in the order they were added; the last one receives new attribute rows through
    /// _currentExpander, and UpdateHeight sums their heights.
    /// </summary>
    List<UI.Expander> _expanders = new List<UI.Expander> { };
    /// <summary>
    /// Maps each bella input to its control so scene callbacks can refresh one control without
    /// rebuilding the panel; cleared on every rebuild in LoadNode.
    /// </summary>
    Dictionary<bella.Input, UI.AttrUI> _attrUIs = new Dictionary<bella.Input, UI.AttrUI> { };
    /// <summary>
    /// Keyed by input path; visible add buttons contribute to the computed height in UpdateHeight.
    /// </summary>
    Dictionary<string, Control> _addElemButtons = new Dictionary<string, Control> { };
    Dictionary<string, Control> _removeElemButtons = new Dictionary<string, Control> { };

    /// <summary>
    /// True only when render content is hosted, Rhino is version 7 or earlier, and the OS is not
    /// macOS; otherwise UpdateHeight does nothing.
    /// </summary>
    bool _needHeight = true;
    /// <summary>
    /// Null until the first header has been added, which is why callers use the null-conditional
    /// operator.
    /// </summary>
    UI.Expander _currentExpander => _expanders.LastOrDefault();

    ImageView _headerIcon = new ImageView();
    Label _headerName = new Label();
    Label _headerLabel = new Label();
    readonly string StyleName = "nodePanelStyle";

    public EventHandler<bella.Node> NodeRemoved;
    public EventHandler<bella.Input> InputChanged;
    public EventHandler<bella.Input> InputConnected;
    public EventHandler HeightUpdated;
    public EventHandler<bella.Node> NodeSelected;

    /// <summary>
    /// Maps a top-level node ID to the ID of the sub-node last selected under it, so returning to
    /// that top-level node restores the earlier selection.
    /// </summary>
    Dictionary<string, string> _prevSelections = new Dictionary<string, string>();

    void debugout(string s)
    {
    }

    public uint DocSerial => _docSerial;
    public Dictionary<bella.Input, UI.AttrUI> AttrUIs => _attrUIs;
    public Panel AttrsPanel => _attrsPanel;
    public StackLayout RelatedStack => _relatedStack;
    /// <summary>
    /// Decides whether the constructor starts observing and sets content immediately, or leaves
    /// both to the OnLoad and OnLoadComplete overrides.
    /// </summary>
    public bool RenderContentHosted { get; private set; } = false;

    public NodePanel(uint docSerial, bool renderContentHosted)
    {
      try
      {
        _docSerial = docSerial;
        RenderContentHosted = renderContentHosted;

        // Example: hosted on Rhino 8 gives !(true && false) = true, so _needHeight becomes false
        // and the height calculation is skipped.
        if (!(renderContentHosted && RhinoApp.Version.Major <= 7) || util.OnMacOS())
          _needHeight = false;

        debugout($"creating NodePanel for doc {docSerial}");
        CreateLayout();
        if(renderContentHosted)
        {
          ObserveScene();
          SetContent();
        }
      }
      catch (Exception e)
      {
        // Any failure during setup replaces the panel content with a text area showing the
        // exception, so the panel still appears.
        Content = new TextArea { Text = $"NodePanel ctorl: {e}" };
      }
    }

    /// <summary>
    /// Marks the panel disposed and detaches it from the scene; every other member checks _disposed
    /// first and becomes a no-op afterwards.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        if (disposing)
        {
          debugout($"Dispose(disposing=true)");
          _disposed = true;
          _selectedNode = bella.Node.Empty;
          // _disposed is already true at this point, so the true argument is what lets
          // UnobserveScene get past its own disposed guard.
          UnobserveScene(true);
          _scene = null;
        }
      }
      // The base Eto disposal runs only when disposing is true and Rhino is closing.
      if(disposing && RhinoApp.IsClosing)
        base.Dispose(disposing);
    }

    /// <summary>
    /// Rebuilds _outerTable as an empty table; LoadNode replaces it again via InitOuterTable when a
    /// node is shown.
    /// </summary>
    void CreateLayout()
    {
      if (_disposed)
        return;

      debugout("CreateLayout");
      _relatedStack.Spacing = 0;
      _relatedStack.Padding = new Padding(0);
      _attrsPanel.Padding = new Padding(0);
      _outerTable = new UI.TableLayout();
    }

    /// <summary>
    /// Detaches the attribute table without discarding it, so SetContent can attach the same table
    /// again later.
    /// </summary>
    void ClearContent()
    {
      if (_disposed)
        return;

      if (_attrsPanel !=null)
        _attrsPanel.Content = null;
      UpdateHeight();
    }

    void SetContent()
    {
      if (_disposed)
        return;

      if (_attrsPanel != null)
        _attrsPanel.Content = _outerTable;
      UpdateHeight();
    }

    /// <summary>
    /// In the non-hosted path, observation starts here and content is attached in OnLoadComplete,
    /// after loading has finished.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {

      if (_disposed)
        return;

      debugout($"OnLoad");
      ObserveScene();
      base.OnLoad(e);
    }

    protected override void OnLoadComplete(EventArgs e)
    {

      if (_disposed)
        return;

      debugout($"OnLoadComplete");
      SetContent();
      base.OnLoadComplete(e);
    }

    /// <summary>
    /// Unloading stops scene callbacks and detaches the table; a later load re-subscribes through
    /// OnLoad.
    /// </summary>
    protected override void OnUnLoad(EventArgs e)
    {

      if (_disposed)
        return;

      debugout($"OnUnLoad");
      UnobserveScene(false);
      ClearContent();
      base.OnUnLoad(e);
    }

    bool _observing = false;

    /// <summary>
    /// Subscribes to the document's scene through the shared SceneObserver, fetching the scene by
    /// _docSerial each time.
    /// </summary>
    public void ObserveScene()
    {
      if (_disposed)
        return;

      debugout($"ObserveScene (observing={_observing})");
      try
      {
        SuspendLayout();
        // Unsubscribing first keeps the handlers from being attached twice when this is called
        // while already observing.
        if (_observing)
          UnobserveScene(false);

        _observing = true;
        _scene = PlugIn.GetScene(_docSerial);
        _sceneObserver.Observe(_scene);
        _sceneObserver.NodeRemoved += OnNodeRemoved;
        _sceneObserver.InputChanged += OnInputChanged;
        _sceneObserver.InputConnected += OnInputConnected;
        _sceneObserver.InputAdded += OnInputAdded;
        _sceneObserver.InputRemoved += OnInputRemoved;
      }
      catch (Exception e)
      {
        bella.bella.logError($"{e}");
      }
      finally
      {
        ResumeLayout();
      }
    }

    /// <summary>
    /// Reverses ObserveScene; the _observing flag makes repeated calls harmless.
    /// </summary>
    public void UnobserveScene(bool disposing)
    {
      if (_disposed && !disposing)
        return;

      debugout($"UnobserveScene (observing={_observing})");
      try
      {
        if (_observing)
        {
          _observing = false;
          _sceneObserver.Unobserve();

          _sceneObserver.NodeRemoved -= OnNodeRemoved;
          _sceneObserver.InputChanged -= OnInputChanged;
          _sceneObserver.InputConnected -= OnInputConnected;
          _sceneObserver.InputAdded -= OnInputAdded;
          _sceneObserver.InputRemoved -= OnInputRemoved;
        }
      }
      catch (Exception e)
      {
        bella.bella.logError($"{e}");
      }
    }

    /// <summary>
    /// Each scene callback runs its body through util.RunAsyncOnUIThread2 rather than inline, then
    /// marks the document modified and raises the matching public event.
    /// </summary>
    void OnNodeRemoved(object sender, bella.Node node)
    {
      if (_disposed)
        return;

      util.RunAsyncOnUIThread2(() =>
      {
        debugout("node removed: " + node.name());
        UpdateRelated(_selectedNode);
        PlugIn.SetDocModified(true);
        NodeRemoved?.Invoke(this, node);
      });
    }

    /// <summary>
    /// Refreshes only what the changed input affects: its own control, the quick-material layout,
    /// the related buttons, and the header name.
    /// </summary>
    void OnInputChanged(object sender, bella.Input input)
    {
      if (_disposed)
        return;

      util.RunAsyncOnUIThread2(() =>
      {
        debugout("input changed: " + input.path());
        // Components of an inputPath node are edited through the single control registered for
        // that node's "ext" input (see AddLayout), so the update goes there.
        if (input.IsInputPathComponent())
        {
          if (_attrUIs.TryGetValue(input.node()["ext"], out var attrUI))
            attrUI.OnInputChanged();
        }
        else if (_attrUIs.TryGetValue(input, out var attrUI))
          attrUI.OnInputChanged();
        // Changing a quickMaterial's "type" changes which expander UpdateQuick shows, but only
        // when that node is the one currently displayed.
        if (input.name() == "type" && input.node().isTypeOf("quickMaterial") && input.node() == _selectedNode)
          UpdateQuick(input.node());
        if (input.isNode())
          UpdateRelated(input.asNode());
        if (util.AffectsNodeName(input))
          UpdateHeader(_selectedNode);
        PlugIn.SetDocModified(true);
        InputChanged?.Invoke(this, input);
      });
    }

    /// <summary>
    /// A disabled-output meta input is mapped back to the input it disables, because the control
    /// was registered under that input.
    /// </summary>
    void OnInputConnected(object sender, bella.Input input)
    {
      if (_disposed)
        return;

      util.RunAsyncOnUIThread2(() =>
      {
        debugout("input connected: " + input.path());
        if (input.isDisabledOutputMeta())
          input = input.disabledInput();
        if (_attrUIs.TryGetValue(input, out var attrUI))
          attrUI.UpdateOutputLink();
        UpdateRelated(_selectedNode);
        PlugIn.SetDocModified(true);
        InputConnected?.Invoke(this, input);
      });
    }

    /// <summary>
    /// Adding or removing an input changes the layout itself, so the selected node is rebuilt with
    /// forceUpdate to get past LoadNode's same-node shortcut.
    /// </summary>
    void OnInputAdded(object sender, bella.Input input)
    {
      if (_disposed)
        return;

      util.RunAsyncOnUIThread2(() =>
      {
        LoadNode(_selectedNode, false, true);
      });
    }

    void OnInputRemoved(object sender, bella.Input input)
    {
      if (_disposed)
        return;

      util.RunAsyncOnUIThread2(() =>
      {
        LoadNode(_selectedNode, false, true);
      });
    }

    /// <summary>
    /// Load specified node.
    /// </summary>
    bool ICustomUI.SelectNode(bella.Node node) => LoadNode(node, false);

    /// <summary>
    /// Load node with given ID.
    /// </summary>
    bool ICustomUI.SelectNode(string id) => LoadNode(id, false);

    int _totalHeight = 0;

    /// <summary>
    /// Reports the height computed by UpdateHeight rather than the control's laid-out height; the
    /// setter only stores the value.
    /// </summary>
    public override int Height
    {
      get => _totalHeight;
      set => _totalHeight = value;
    }

    /// <summary>
    /// Estimates the panel height from its parts and, when notify is set, raises HeightUpdated so
    /// the host can resize.
    /// </summary>
    public void UpdateHeight(bool notify=true)
    {
      // updatingHeight stops re-entry, for example when an expander event fires during the
      // calculation.
      if (_disposed || !_needHeight || updatingHeight)
        return;

      try
      {
        SuspendLayout();

        updatingHeight = true;
        var scale = ParentWindow?.Screen?.LogicalPixelSize ?? Screen.PrimaryScreen?.LogicalPixelSize ?? 1.0f;
        // At logical pixel size 1.0 this is 16; at 1.5 it is 8; at 2.0 it is 0. Each expanded
        // section's extra padding therefore shrinks on high-DPI screens.
        var scaleFactor = 16f - (scale - 1f) * 16f;

        // Base of 66 when the related-button row has children and 22 when it is empty.
        _totalHeight = _relatedStack.Children.Count() == 0 ? 22 : 66; // node buttons + outer margin

        // Hidden expanders add nothing. A collapsed one adds its header height. An expanded one
        // adds half of scaleFactor extra, except an expanded "Mapping" section, which adds 22 plus
        // the full scaleFactor.
        foreach (var header in _expanders)
          if (header.Visible)
            if (header.IsExpanded && header.Text == "Mapping")
              _totalHeight += header.Height + 22 + (int) scaleFactor;
            else
              _totalHeight += header.IsExpanded ? header.Height + (int)(scaleFactor * 0.5f) : header.Height;


        foreach (var button in _addElemButtons)
          if (button.Value.Visible)
            _totalHeight += button.Value.MinimumSize(40, 23).Height + (int) scaleFactor;

        _totalHeight = Math.Max(0, _totalHeight);
      }
      catch (Exception e)
      {
        bella.bella.logError($"{e}");
      }
      finally
      {
        ResumeLayout();
        updatingHeight = false;
        if (notify)
          HeightUpdated?.Invoke(this, EventArgs.Empty);
      }

      debugout($"nodepanel height: {_totalHeight}");
    }

    /// <summary>
    /// Only Rhino 7 and earlier need manual text box widths; newer versions return at once.
    /// </summary>
    public void UpdateTextboxWidths(int panelWidth)
    {
      if (RhinoApp.Version.Major > 7)
        return;

      foreach (var kvp in AttrUIs)
        kvp.Value?.UpdateTextboxWidth(panelWidth);
    }

    bool updatingHeight = false;

    void UpdateHeader(bella.Node node)
    {
      _headerIcon.Height = 22;
      _headerIcon.Image = Images.GetImageForNode(node, 22);
      // The ID appears as a tooltip only when it differs from the display name.
      _headerIcon.ToolTip = node?.id() == node?.displayName() ? "" : $"ID: {node?.id()}";

      _headerName.Text = node?.displayName() ?? "";
      _headerName.Font = UI.ControlFontBold;

      _headerLabel.Text = $"({node?.label()})";
      _headerLabel.Font = UI.ControlFontItalic;

      Invalidate();
    }

    /// <summary>
    /// Starts a fresh table whose first row is the header (icon, bold name, italic label);
    /// expanders and buttons are appended as later rows.
    /// </summary>
    void InitOuterTable(bella.Node node)
    {
      UpdateHeader(node);
      _outerTable = new UI.TableLayout
      {
        Rows =
        {
          new StackLayout
          {
            Orientation = Orientation.Horizontal,
            Padding = new Padding(1, 1, 0, 5),
            Items =
            {
              _headerIcon,
              new StackLayout
              {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(5, 3, 0, 0),
                Items = { _headerName, new Eto.Forms.Label { Width = 5 }, _headerLabel }
              }
            }
          }
        }
      };
    }

    /// <summary>
    /// Rebuilds the button row: a tree button that opens a dependency popup, then one toggle button
    /// for the top-level node and one for each of its dependencies.
    /// </summary>
    void UpdateRelated(bella.Node selected)
    {
      if (_disposed)
        return;

      // Cleared even when there is no top-level node, so the row empties in that case.
      _relatedStack.Items.Clear();
      if ((bool)_topLevelNode)
      {
        // dependencies(true) is reversed before buttons are made, so its last entry gets the first
        // dependency button.
        var deps = Enumerable.Reverse(_topLevelNode.dependencies(true));
        if (deps?.Count() > 0)
        {
          var buttonSize = 30;
          var imageSize = 26;

          var treeButton = new Button
          {
            Style = StyleName,
            Width = buttonSize,
            Height = buttonSize,
            Image = Images.GetImageForID("tree", imageSize)
          };

          FloatingForm form = null;
          bool formOpen = false;

          // The first press opens a borderless popup tree of the top-level node's dependencies at
          // the mouse position; a press while it is open closes it.
          treeButton.MouseDown += (s, e) =>
          {
            if (_disposed)
              return;

            // One root item; NodeTreeGridItem builds every descendant itself in its constructor.
            var items = new TreeGridItemCollection { new NodeTreeGridItem(null, bella.Input.Empty, _topLevelNode) };

            int numItems=0;
            int itemDepth=1;
            int text0Width=0;
            int text1Width=0;
            void doNode(NodeTreeGridItem parent, int depth)
            {
              if (parent == null)
                return;
              ++numItems;
              itemDepth = depth;
              if (text0Width < parent.Text0.Length)
                text0Width = parent.Text0.Length;
              if (text1Width < parent.Text1.Length)
                text1Width = parent.Text1.Length;

              parent.Deps.ForEach(x => doNode(x, depth + 1));
            }

            doNode(items.FirstOrDefault() as NodeTreeGridItem, 1);

            // Closes the popup if one exists; otherwise falls through to build and show a new one.
            if (form != null)
              closeForm();
            else
            {
              Eto.Drawing.Padding itemPadding = new Padding(4, 4, 8, 4);
              Size itemMinSize0 = new Size(0, 0);
              Size itemMinSize1 = new Size(0, 0);

              form = new FloatingForm
              {
                WindowStyle = WindowStyle.None,
                Title = "Dependencies",
                Resizable = false,
                MovableByWindowBackground = false,
                BackgroundColor = UI.BackColorMod(UI.DialogBackgroundColor),
                Padding = new Padding(0),
                Location = new Point((int)Eto.Forms.Mouse.Position.X, (int)Eto.Forms.Mouse.Position.Y),
              };

              TreeGridView treeView = null;
              treeView = new TreeGridView
              {
                DataStore = items,
                ShowHeader = false,
                GridLines = GridLines.None,
                Border = BorderType.None,
                Columns =
                {
                  new GridColumn
                  {
                    DataCell = new CustomCell
                    {
                      CreateCell = x => new ImageView
                      {
                        Image = Images.GetImageForNode((x.Item as NodeTreeGridItem).Node, s_treeItemImageSize)
                      }
                    }
                  },
                  new GridColumn
                  {
                    DataCell = new CustomCell
                    {
                      CreateCell = x => {
                        var item = x.Item as NodeTreeGridItem;
                        return new Panel
                        {
                          Padding = itemPadding,
                          MinimumSize=itemMinSize0,
                          Content = new Label {
                            Text = item.Text0,
                            TextColor = UI.TextboxTextColor,
                          }
                        };
                      }
                    }
                  },
                  new GridColumn
                  {
                    DataCell = new CustomCell
                    {
                      CreateCell = x => {
                        var item = x.Item as NodeTreeGridItem;
                        return new Panel
                        {
                          Padding = itemPadding,
                          MinimumSize=itemMinSize1,
                          Content = new Label {
                            Text = item.Text1,
                            TextColor = UI.TextboxTextColor,
                          },
                        };
                      }
                    }
                  }
                }
              };

              // Choosing an item closes the popup first, then loads that node as a non-top-level
              // selection; an empty selection only closes it.
              treeView.SelectedItemChanged += (ss, ee) =>
              {
                var node = (treeView.SelectedItem as NodeTreeGridItem)?.Node ?? bella.Node.Empty;
                closeForm();

                if ((bool)node)
                  LoadNode(node, false);
              };

              var panel = new Panel
              {
                Padding = new Padding(2),
                Content = treeView,
              };

              util.UseRhinoStyle(treeView, panel, form);

              // formOpen is set only once the form is shown, and closeForm does nothing before
              // that point.
              form.Shown += (ss, ee) =>
              {
                formOpen = true;
                form.Focus();
              };

              form.Closing += (ss, ee) => formOpen = false;

              // Losing focus closes the popup, so clicking anywhere else dismisses it.
              form.LostFocus += (ss, ee) => closeForm();

              if (RhinoApp.Version.Major < 7)
                form.MouseLeave += (ss, ee) => closeForm();

              form.Content = panel;
              form.Show();
            }

            // Clears form and formOpen after closing, so the next press of the tree button builds
            // a new popup.
            void closeForm()
            {
              if (form == null) return;
              if (!formOpen) return;
              try
              {
                form.Close();
              }
              catch (Exception ee)
              {
                bella.bella.logError($"{ee}");
              }

              form = null;
              formOpen = false;
            }
          };
          _relatedStack.Items.Add(treeButton);

          // Toggle buttons show which node is selected by their checked state; pressing one loads
          // that node without changing the top-level node.
          void addButton(bella.Node node)
          {
            var button = new ToggleButton
            {
              Style = StyleName,
              Size = new Size(buttonSize, buttonSize),
              Image = Images.GetImageForNode(node, s_menuItemImageSize),
              Checked = node == selected,
            };
            button.MouseDown += (s, e) => LoadNode(node, false);
            _relatedStack.Items.Add(button);
          }

          addButton(_topLevelNode);
          foreach (var node in deps)
            addButton(node);
        }
      }
    }

    public bella.Node TopLevelNode => _topLevelNode;
    public bella.Node SelectedNode => _selectedNode;

    /// <summary>
    /// With topLevel set, the node becomes the new root and the last sub-node chosen under it is
    /// restored if it still exists in the scene; otherwise the choice is recorded under the current
    /// root.
    /// </summary>
    public bool LoadNode(bella.Node node, bool topLevel, bool forceUpdate = false)
    {
      if (_disposed)
        return false;

      if (topLevel)
      {
        _topLevelNode = node;
        _showingTopLevel = true;
        if (_prevSelections.TryGetValue(node.id(), out var prevID))
        {
          var prevNode = _scene.findNode(prevID);
          if (prevNode is object && (bool)prevNode)
            node = prevNode;
        }
      }
      else if ((bool)_topLevelNode)
      {
        // Example: selecting texture T while material M is the root stores M→T, so LoadNode(M,
        // true) later shows T again.
        _prevSelections[_topLevelNode.id()] = node.id();
        _showingTopLevel = false;
      }
      // Runs before the same-node check, so the toggle states are refreshed even when no rebuild
      // follows.
      UpdateRelated(node);

      // Reselecting the node already shown does nothing unless forceUpdate is set, as it is by the
      // input added/removed callbacks.
      if (_selectedNode == node && !forceUpdate)
        return false;

      // All per-node state is reset before rebuilding, so stale controls do not stay in _attrUIs.
      _selectedNode = node ?? bella.Node.Empty;
      _attrsPanel.Content = null;
      _attrUIs.Clear();
      _expanders.Clear();
      var excludes = new List<string>();
      InitOuterTable(node);
      _addElemButtons.Clear();
      _removeElemButtons.Clear();


      // Nodes that have a layout are built from it; nodes without one get a single header followed
      // by every input in order.
      if (node.layout().layoutCount() != 0ul)
      {
        // going through all of the attributes initially to count the number of expanders we need to show.
        int numOpenExpanders = 0;
        int numClosedExpanders = 0;
        for (UInt64 li = 0ul; li < node.layout().layoutCount(); ++li)
        {
          bella.Layout layout = node.layout().layout(li);

          if (layout.isSeparator() || excludes.Contains(layout.name()))
            continue;

          bella.Input input = layout.isHeader() ? bella.Input.Empty : node.input(layout.name());
          if (input.name() == "name")
            continue;

          // A scalar input at the top level counts as "closed"; headers, arrays and objects count
          // as "open" because they bring their own expander.
          if ((bool)input && !input.isArray() && !input.isObject())
            ++numClosedExpanders;
          else
            ++numOpenExpanders;
        }

        // Top-level scalar inputs need an expander to hold their rows, so one titled with the node
        // label is opened before them.
        if (numClosedExpanders > 0)
          Header(node.label(), true);

        for (UInt64 li = 0ul; li < node.layout().layoutCount(); ++li)
        {
          bella.Layout layout = node.layout().layout(li);

          if (layout.isSeparator() || excludes.Contains(layout.name()))
            continue;

          bella.Input input = layout.isHeader() ? bella.Input.Empty : node.input(layout.name());

          if (input.name() == "name")
            continue;

          // Top-level blocks get their own headers only when at least one open section exists
          // (needTopLevelHeaders).
          AddLayout(excludes, node, input, layout, 0, numOpenExpanders>0);
        }
      }
      else
      {
        var inputs = node.inputs();
        Header(node.label(), true);
        foreach (var input in inputs)
          if (!excludes.Contains(input.name()))
            AddInput(excludes, true, input);
      }

      // The trailing empty label row fills the remaining table space.
      AddFinalStretch();
      // For quickMaterial nodes the freshly built table is replaced by a reduced one; for other
      // nodes this call returns at once.
      UpdateQuick(node);

      _attrsPanel.Content = _outerTable;
      UpdateHeight();

      return true;
    }

    /// <summary>
    /// Returns false when no node with that ID is found in the current scene.
    /// </summary>
    public bool LoadNode(string nodeID, bool topLevel, bool forceUpdate = false)
    {
      if (_disposed)
        return false;

      var node = _scene.findNode(nodeID);
      return (bool)node && LoadNode(node, topLevel, forceUpdate);
    }

    /// <summary>
    /// Rebuilds the table with only four expanders: the one with an empty title, "common", "quick",
    /// and the one whose title matches the node's "type" string (case-insensitive).
    /// </summary>
    void UpdateQuick(bella.Node node)
    {
      if (_disposed)
        return;

      if (!node.isTypeOf("quickMaterial"))
        return;

      var empty = _expanders.FirstOrDefault(x => x.Text.CompareNoCase("") == 0);
      var common = _expanders.FirstOrDefault(x => x.Text.CompareNoCase("common") == 0);
      var quick = _expanders.FirstOrDefault(x => x.Text.CompareNoCase("quick") == 0);
      var material = _expanders.FirstOrDefault(x => x.Text.CompareNoCase(node["type"].asString()) == 0);

      // The other expanders stay in _expanders and _attrUIs but are no longer rows of the table.
      InitOuterTable(node);
      _outerTable.Rows.Add(empty);
      _outerTable.Rows.Add(common);
      _outerTable.Rows.Add(quick);
      _outerTable.Rows.Add(material);
      _outerTable.Rows.Add(new UI.Label());

      _attrsPanel.Content = _outerTable;
    }

    /// <summary>
    /// Case-insensitive lookup of the first expander with the given title.
    /// </summary>
    bool FindHeader(string text, out UI.Expander header)
    {
      header = null;
      if (_disposed)
        return false;

      return (header = _expanders?.FirstOrDefault(x => string.Compare(x.Text, text, true) == 0)) != null;
    }

    public void ShowHeader(string text)
    {
      if (_disposed)
        return;

      if (FindHeader(text, out var header))
      {
        header.Visible = true;
      }
    }

    public void HideHeader(string text)
    {
      if (_disposed)
        return;

      if (FindHeader(text, out var header))
      {
        header.Visible = false;
      }
    }

    /// <summary>
    /// Adds an expander to the table and makes it current, restoring its open state from the
    /// plug-in's stored state under a "nodeKind:title" key.
    /// </summary>
    public void AddHeader(string text, bool expanded, Action onDelete)
    {
      if (_disposed)
        return;

      var defaultCollapsedCategories = new List<string>{"Common", "UV Space", "Filter", };
      var node = _selectedNode;
      // Common base types share one key prefix, so all materials, for example, share
      // "material:Common"; other nodes use their own type name.
      var type = node == null ? "null" : node.isTypeOf("material") ? "material" :
        node.isTypeOf("texture") ? "texture" :
        node.isTypeOf("environment") ? "environment" :
        node.isTypeOf("renderPass") ? "renderPass" :
        node.isTypeOf("lens") ? "lens" :
        node.isTypeOf("geometry") ? "geometry" :
        node.isTypeOf("path") ? "path" :
        node.type();

      var key = type + ":" + text;
      // A section requested collapsed has that state stored the first time it appears, and a state
      // already stored is left alone.
      if (!expanded && !bella_rhino.PlugIn.HaveExpanderState(key))
        bella_rhino.PlugIn.SetExpanderExpanded(key, false);

      var header = new UI.Expander(text, onDelete);

      // With nothing stored, "Common", "UV Space" and "Filter" start collapsed and every other
      // section starts open.
      header.IsExpanded = PlugIn.HaveExpanderState(key) ? PlugIn.IsExpanderExpanded(key) : !defaultCollapsedCategories.Contains(text);

      // User toggles are stored under the key and the height is recomputed.
      header.Expanded += (s, e) => {
        bella_rhino.PlugIn.SetExpanderExpanded(key, true);
        UpdateHeight();
      };
      header.Collapsed += (s, e) => {
        bella_rhino.PlugIn.SetExpanderExpanded(key, false);
        UpdateHeight();
      };
      _outerTable.Rows.Add(header);
      _expanders.Add(header);
    }

    void Header(string text, bool expanded, Action onDelete = null)
    {
      if (_disposed)
        return;

      AddHeader(text, expanded, onDelete);
    }

    /// <summary>
    /// Adds a 4-pixel gap inside the current expander; nothing happens before the first header
    /// exists.
    /// </summary>
    void AddSeparator()
    {
      if (_disposed)
        return;

      var height = 4;
      _currentExpander?.AddSeparator(height);
    }

    void Separator(int height = 4)
    {
      if (_disposed)
        return;

      AddSeparator();
    }

    /// <summary>
    /// Adds an Add/Remove button pair for arrays and object arrays, as a row of the outer table
    /// after the current section.
    /// </summary>
    void AddNewElemButton(bella.Input input)
    {
      if (_disposed)
        return;

      if (!input.isArray() && !input.isObjectArray())
        return;

      // Arrays named "steps" never get these buttons.
      if (input.isArray() && input.name() == "steps")
        return;

      var isPrimitiveArray = input.isArray() && !input.isObjectArray();

      // A primitive array can be emptied completely; an object array keeps at least one element.
      // Example: 1 element gives true for a primitive array but false for an object array.
      var canRemove = isPrimitiveArray ? input.inputCount() != 0 : input.inputCount() > 1;

      var btnAdd = new Button { Text = "Add" };
      var btnRemove = new Button { Text = "Remove", Enabled = canRemove };

      btnAdd.Click += (s, e) =>
      {
        if (_disposed)
          return;

        input.appendElement();
        btnRemove.Enabled = canRemove;
      };

      btnRemove.Click += (s, e) =>
      {
        if (_disposed)
          return;
        if (canRemove)
          input.removeLastInput();
        btnRemove.Enabled = canRemove;
      };

      TableRow row = null;

      if (isPrimitiveArray)
      {
        row = new TableRow
        {
          Cells =
          {
            new Label { Width = 80 },
            btnAdd,
            btnRemove,
          }
        };
        row.Cells[1].ScaleWidth = true;
        row.Cells[2].ScaleWidth = true;
      }
      else
      {
        row = new TableRow
        {
          Cells =
          {
            btnAdd,
            btnRemove
          }
        };
        row.Cells[0].ScaleWidth = true;
        row.Cells[1].ScaleWidth = true;
      }

      var table = new TableLayout
      {
        Padding=10,
        Rows = { row },
      };

      _outerTable.Rows.Add(table);

      // Stored by input path; UpdateHeight adds the height of each visible add button.
      var path = input.path();
      _addElemButtons.Add(path, btnAdd);
      _removeElemButtons.Add(path, btnRemove);
    }

    /// <summary>
    /// Creates the control for one input, including its browse menu, appends its row to the current
    /// expander and registers it in _attrUIs.
    /// </summary>
    void AddControl(List<string> excludes, bella.Input input)
    {
      if (_disposed)
        return;

      // don't show properties that start with '_'
      if (input?.name()?.StartsWith("_") == true)
        return;

      UI.AttrUI attrUI = null;

      // Filter for node definitions offered for node-valued inputs: not ignored and accepted by
      // the input.
      bool observeNode(bella.Node node)
      {
        if (IgnoreNode(node))
          return false;
        if (!input.accepts(node))
          return false;
        return true;
      }

      // Filter for existing nodes: also leaves out the input's own node and the node it already
      // points to.
      bool observeOtherNode(bella.Node node)
      {
        if (IgnoreNode(node))
          return false;

        if (!input.accepts(node))
          return false;

        // don't watch myself
        if (node == input.node())
          return false;

        // don't watch my output
        if (node == input.asNode())
          return false;

        return true;
      }

      attrUI = new UI.AttrUI(input, this, tooltip: $"Browse (hold CTRL to show incompatible nodes)", onBrowse: browseUI =>
      {
        ContextMenu menu = null;

        debugout($"on browse for {input.name()}");
        // Node-valued inputs list creatable definitions and existing nodes; other inputs list node
        // outputs grouped by scene category.
        if(input.isNode())
        {
          var defs = _scene.defs().Where(observeNode).OrderBy(x => x.type()).ToList();
          var nodes = _scene.nodes(input.accepted()).Where(observeOtherNode).OrderBy(x => x.displayName()).ToList();


          void addDefs(MenuItemCollection items)
          {
            foreach (var type in defs)
              items.Add(new Command((s, e) =>
              {
                if (_disposed)
                  return;
                bella.Node newNode = _scene.createNode(type.type());
                input.@set(newNode);
                (this as ICustomUI).SelectNode(newNode);
                UpdateHeight();
              })
              { MenuText = type.label(), Image = Images.GetImageForNode(type, s_menuItemImageSize) });
          }

          void addNodes(MenuItemCollection items)
          {
            foreach (var node in nodes)
              items.Add(new Command((s, e) =>
              {
                if (_disposed)
                  return;
                browseUI.LinkTo(node);
                UpdateHeight();
              })
              { MenuText = node.displayName(), Image = Images.GetImageForNode(node, s_menuItemImageSize) });
          }

          menu = new ContextMenu();

          // With existing nodes to offer, definitions move into a "Create" submenu and the nodes
          // fill the top level; otherwise definitions fill the top level.
          if (nodes.Count > 0)
          {
            var createMenu = menu.Items.GetSubmenu("Create");
            createMenu.Image = Images.GetImageForID("plusSign", s_menuItemImageSize);
            addDefs(createMenu.Items);
            addNodes(menu.Items);
          }
          else
          {
            addDefs(menu.Items);
          }

          // A placeholder item keeps the menu from opening empty.
          if (menu.Items.Count == 0)
            menu.Items.Add(new Command { MenuText = "(none)" });

          menu.Show();
        }
        else
        {
          var cats = _scene.defCategories();
          var categoryDefs = new Dictionary<string, List<bella.Node>>();
          var categoryNodes = new Dictionary<string, List<bella.Node>>();

          var defs = _scene.defs().Where(x=>!IgnoreNode(x)).ToList();
          var nodes = _scene.nodes().Where(x=>!IgnoreNode(x)).ToList();
          // Holding Control at the moment of browsing loosens filtering to anything the input can
          // connect to.
          var ctrlDown = Keyboard.Modifiers == Keys.Control;

          // used to filter reported nodes before creating the menu
          var usedDefs = new HashSet<bella.Node>();
          var usedNodes = new HashSet<bella.Node>();
          void onUsedDef(bella.Node x) => usedDefs.Add(x);
          void onUsedNode(bella.Node x) => usedNodes.Add(x);

          // Normally an output must match the input's type, be connectable, and come from a node
          // the input accepts; with Control held only connectability is checked.
          bool accepts(bella.Output o) =>
            ctrlDown ?
            input.canConnect(o) :
            input.type() == o.type() && input.canConnect(o) && input.accepts(o.node());

          // Categories starting with "misc" accept a node of any type that has an acceptable
          // output; other categories also require the node to be of that type.
          bool acceptsNode(bella.Node n, string cat) =>
            cat.StartsWith("misc", StringComparison.InvariantCultureIgnoreCase) ?
              n.outputs().Any(x =>accepts(x)) :
              n.isTypeOf(cat) && n.outputs().Any(x =>accepts(x));

          // Categories are visited in order, and each node or definition is claimed by the first
          // category that accepts it. Example: a node accepted by both "texture" and "misc"
          // appears only under whichever comes first.
          foreach (var cat in cats)
          {
            categoryDefs[cat] = defs.Where(x => !usedDefs.Contains(x) && acceptsNode(x, cat)).OrderBy(x => x.type()).ToList();
            categoryNodes[cat] = nodes.Where(x => !usedNodes.Contains(x) && acceptsNode(x, cat)).OrderBy(x => x.displayName()).ToList();

            categoryDefs[cat].ForEach(onUsedDef);
            categoryNodes[cat].ForEach(onUsedNode);
          }

          menu = new ContextMenu();

          // submenu only exists if there are nodes to be chosen
          var asMenu = 0;
          // Counts categories that have existing nodes with acceptable outputs; any such count
          // moves the definitions into a "Create" submenu.
          foreach (var cat in cats)
            if (categoryNodes.TryGetValue(cat, out var nodeList))
                if (nodeList.Count > 0)
                  asMenu += nodeList.Any(x => x.outputs().Any(y => accepts(y))) ? 1 : 0;

          var createMenuItems = menu.Items;
          if (asMenu > 0)
          {
            var createMenu = menu.Items.GetSubmenu("Create");
            createMenu.Image = Images.GetImageForID("plusSign", s_menuItemImageSize);
            createMenuItems = createMenu.Items;
          }

          foreach (var cat in cats)
          {
            if (categoryDefs.TryGetValue(cat, out var defList) && defList.Count > 0)
            {
              // Groups are separated only after something has been added, so the list does not
              // start with a separator.
              if (createMenuItems.Count > 0)
                createMenuItems.AddSeparator();
              foreach (var def in defList)
              {
                var outs = def.outputs().Where(x => accepts(x));
                if (outs.Count() == 0)
                  continue;
                // Each definition gets a submenu of its acceptable outputs; a command creates the
                // node, connects the chosen output by name, and selects the new node.
                var menuList = createMenuItems.GetSubmenu(def.type());
                menuList.Text = def.label();
                menuList.Image = Images.GetImageForNode(def, s_menuItemImageSize);
                foreach (var o_ in outs)
                {
                  var output = o_;
                  menuList.Items.Add(new Command((s, e) =>
                  {
                    if (_disposed)
                      return;
                    var node = _scene.createNode(def.type());
                    var output_ = node.output(output.name());
                    input.@connect(output_);
                    (this as ICustomUI).SelectNode(node);
                  })
                  {
                    // The output already connected to this input is disabled; a green dot marks
                    // outputs of exactly the input's type, and only these appear unless Control is
                    // held.
                    MenuText = output.label(),
                    Enabled = output != input.output(),
                    Image = output.type() == input.type() ?
                      Images.GetImageForID("greenDot", s_menuItemImageSize) :
                      Images.GetNullImage(s_menuItemImageSize),
                  });
                }
              }
            }
            if (categoryNodes.TryGetValue(cat, out var nodeList) && nodeList.Count > 0)
            {
              // The threshold is 1, so a lone "Create" submenu entry is not followed by a
              // separator.
              if (menu.Items.Count > 1)
                menu.Items.AddSeparator();
              foreach (var createNode in nodeList)
              {
                var outs = createNode.outputs().Where(x => accepts(x));
                if (outs.Count() == 0)
                  continue;
                // Existing nodes get submenus keyed by name and titled with the display name;
                // choosing an output links it without creating anything.
                var menuList = menu.Items.GetSubmenu(createNode.name());
                menuList.Text = createNode.displayName();
                menuList.Image = Images.GetImageForNode(createNode, s_menuItemImageSize);
                foreach (var o_ in outs)
                {
                  var output = o_;
                  menuList.Items.Add(new Command((s, e) =>
                  {
                    if (_disposed)
                      return;
                    browseUI.LinkTo(output);
                    UpdateHeight();
                  })
                  {
                    MenuText = output.label(),
                    Enabled = output != input.output(),
                    Image = output.type() == input.type() ?
                      Images.GetImageForID("greenDot", s_menuItemImageSize) :
                      Images.GetNullImage(s_menuItemImageSize),
                  });
                }
              }
            }
          }

          if (menu.Items.Count == 0)
            menu.Items.Add(new Command { MenuText = "(none)" });

          menu.Show();
        }
      });

      // Node-valued inputs show their current target at once.
      if (input.isNode())
        attrUI.LinkTo(input.asNode());

      // Controls go into the most recently added expander; every path opens one before its inputs.
      _currentExpander?.CurrentRows?.Add(attrUI.Row);
      // The indexer overwrites, so a second control for the same input replaces the first
      // registration.
      _attrUIs[input] = attrUI;
    }

    public void AddFinalStretch()
    {
      if (_disposed)
        return;

      _outerTable.Rows.Add(new UI.Label());
    }

    /// <summary>
    /// Fallback for nodes without a layout: objects and non-empty arrays open a header and recurse,
    /// and scalars become controls.
    /// </summary>
    void AddInput(List<string> excludes, bool expand, bella.Input input)
    {
      if (_disposed)
        return;

      switch (input.type())
      {
        case bella.AttrType.Object:
          Header(input.name(), expand);
          for (UInt64 ii = 0ul; ii < input.inputCount(); ++ii)
            AddInput(excludes, expand, input.input(ii));
          break;
        case bella.AttrType.Array:
          // Empty arrays produce neither a header nor any rows.
          if (input.inputCount() == 0)
            return;
          Header($"{input.parent().name()} {input.name()}", expand);
          for (UInt64 ii = 0ul; ii < input.inputCount(); ++ii)
            AddInput(excludes, expand, input.input(ii));
          break;
        default:
          AddControl(excludes, input);
          break;
      }
    }

    /// <summary>
    /// Recursively turns one layout element into headers and controls; level counts nesting depth,
    /// and subinputs are resolved per layout type.
    /// </summary>
    void AddLayout(List<string> excludes, bella.Node node, bella.Input input, bella.Layout layout, int level, bool needTopLevelHeaders)
    {
      if (_disposed)
        return;

      if (excludes.Contains(input.name()) ||
          excludes.Contains(layout.name()))
        return;

      switch (layout.type())
      {
        case bella.LayoutType.invalid:
        case bella.LayoutType.attribute:
          bella.bella.logError("invalid layout type.");
          break;
        case bella.LayoutType.block:
          // Top-level blocks get a header only when needTopLevelHeaders is set; nested blocks
          // always do. Children are resolved by full input path on the node.
          if (level > 0 | needTopLevelHeaders)
            Header(layout.label(), layout.expand());
          for (UInt64 li = 0ul; li < layout.layoutCount(); ++li)
          {
            var subLayout = layout.layout(li);

            if (subLayout.isSeparator())
              Separator();
            else
            {
              var subInput = node.parseInputPath(subLayout.path());
              AddLayout(excludes, node, subInput, subLayout, level + 1, needTopLevelHeaders);
            }
          }

          // The "Common" block also gets the viewportShader input whenever the node has one.
          if (layout.name() == "Common" && node.hasInput("viewportShader"))
            AddInput(excludes, true, node.input("viewportShader"));
          break;
        case bella.LayoutType.attributedBlock:
          switch (input.type())
          {
            // An object input repeats the same layout for each child input, then adds element
            // buttons if it is an object array.
            case bella.AttrType.Object:
              Header(input.label(), layout.expand());
              for (UInt64 ii = 0ul; ii < input.inputCount(); ++ii)
                AddLayout(excludes, node, input.input(ii), layout, level + 1, needTopLevelHeaders);
              AddNewElemButton(input);
              break;
            case bella.AttrType.Array:
              // Array sections are titled with the parent label plus the array label.
              Header($"{input.parent().label()} {input.label()}", layout.expand());
              for (UInt64 ii = 0ul; ii < input.inputCount(); ++ii)
                AddLayout(excludes, node, input.input(ii), layout, level + 1, needTopLevelHeaders);
              break;
            default:
              // For inputPath nodes, "dir" and "file" get no controls of their own; their "ext"
              // input is shown as a single control instead.
              if (input.node().isTypeOf("inputPath"))
              {
                if (input.name() == "ext")
                {
                  AddControl(excludes, input.node()["ext"]);
                }
                else if (input.name() != "dir" && input.name() != "file")
                  AddControl(excludes, input);
              }
              else
                AddControl(excludes, input);
              break;
          }
          break;
        // Column children are looked up by name on the current input, not by path on the node.
        case bella.LayoutType.columns:
          Header(layout.label(), layout.expand());
          for (UInt64 li = 0ul; li < layout.layoutCount(); ++li)
          {
            var subLayout = layout.layout(li);
            if (subLayout.isSeparator())
              Separator();
            else
            {
              var subInput = input.input(subLayout.name());
              AddLayout(excludes, node, subInput, subLayout, level + 1, needTopLevelHeaders);
            }
          }
          break;
        // Each array element gets its own header (layout label followed by element label) and a
        // full copy of the sub-layout; the Add/Remove buttons come after the last element.
        case bella.LayoutType.attributedArray:
          for (UInt64 ii = 0ul; ii < input.inputCount(); ++ii)
          {
            var inputIndex = ii;
            var arrayElem = input.input(inputIndex);
            Header(layout.label() + arrayElem.label(), layout.expand());
            for (UInt64 li = 0ul; li < layout.layoutCount(); ++li)
            {
              var subLayout = layout.layout(li);
              if (subLayout.isSeparator())
                Separator();
              else
              {
                var subInput = arrayElem.input(subLayout.name());
                AddLayout(excludes, node, subInput, subLayout, level + 1, needTopLevelHeaders);
              }
            }
          }
          AddNewElemButton(input);
          break;

        case bella.LayoutType.separator:
          Separator();
          break;
      }
    }
  }
}
