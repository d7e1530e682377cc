/*
 * Lists the nodes of the bella scene tied to one Rhino document, lets the user filter, sort,
 * create, rename, copy, paste, clone and delete them, and shows the selected node's attributes in
 * a second pane. A static list holds every live panel, and static helpers walk it from the
 * last-registered end to send a node selection to the panels. OnLoad calls ObserveScene, which
 * fetches the document's scene, subscribes to a SceneObserver and rebuilds the create menu and
 * node list. Observer callbacks then update _allItems and _filteredItems one item at a time on the
 * UI thread. Panel preferences live in a private bella scene that is serialized into
 * PlugIn.NodesPanelPrefs whenever a preference changes. Selection runs through Nav, which uses the
 * _selecting flag to block re-entry and passes the node to LoadNode to rebuild the attribute view.
 */
using bella;
using Eto.Forms;
using Rhino; // RhinoApp, RhinoDoc
using Rhino.DocObjects; // RhinoObject
using Rhino.Render; // RenderMaterial
using Rhino.UI; // Panels
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices; // for Guid attribute

namespace bella_rhino
{
    /// <summary>
    /// The Guid attribute sets the type GUID that PanelId returns, so this is the identity under
    /// which the panel type is known.
    /// </summary>
    [Guid("EF3437E1-99A5-4408-A1F8-3721AA65525B")]
    public class NodesPanel : Panel, IDisposable, ICustomUI
    {
        // Instance management
        static List<NodesPanel> _instances = new List<NodesPanel>();

        // Size of the toolbar buttons
        static readonly int ButtonSize = 27;

        // node types we don't want to show to the user on the node list
        static readonly StringVector IgnoredNodeTypes = new StringVector {
            "global", "state"
        };

        // Style for controls in the popup windows we create
        static readonly string StyleName = "nodePanelStyle";

        // size of the images in menus and buttons
        const int s_menuItemImageSize = 32;

        /// <summary>
        /// Set once in Dispose(true). Most methods and handlers return early when it is set,
        /// because Dispose only calls base.Dispose while Rhino is closing, so a disposed panel can
        /// still receive events and calls.
        /// </summary>
        bool _disposed;


        //----------------------------------------------------------------------
        // Eto windows panel id
        public static Guid PanelId { get => typeof(NodesPanel).GUID; }


        //----------------------------------------------------------------------
        // Instance management

        void debugout(string s)
        {
        }

        // find the most recently shown nodes panel, open a new one if there isn't one, 
        // and then load the selected node
        internal static bool ShowPanel(Node node)
        {
            // reversed to get the most recently shown node first
            foreach (NodesPanel p in Instances.ToArray().Reverse())
            {
                // ignore panels that are still loading
                if (p?.Loaded == false)
                    continue;
                // A panel with no parent window cannot be brought to the front, so the search
                // moves on to the next panel.
                if (p?.ParentWindow == null)
                    continue;
                // Un-hides the window of a panel that is loaded but hidden before the node is
                // passed to it.
                if (p.ParentWindow.Visible == false)
                    p.ParentWindow.Visible = true;
                // SelectNode returns false when the node has no item in the filtered list, when it
                // is already selected, or when a Nav is in progress. LoadNode then puts the node
                // in the attribute pane directly, and LoadNode itself does nothing if the node is
                // already the loaded one.
                if (((ICustomUI)p).SelectNode(node) == false)
                    p.LoadNode(node);
                // Only the first usable panel gets the node, so at most one panel changes here.
                return true;
            }
            // no nodes panel found, create one
            NodesPanel panel = Panels.GetPanel<NodesPanel>(RhinoDoc.ActiveDoc);
            // No registered panel was usable, so the panel for the active document is fetched. If
            // Rhino has none yet, OpenPanel creates it and the lookup runs again.
            if (panel == null)
            {
                Panels.OpenPanel(typeof(NodesPanel), true);
                panel = Panels.GetPanel<NodesPanel>(RhinoDoc.ActiveDoc);
            }
            if (panel != null)
            {
                // Opened again so that a panel GetPanel found, but the loop skipped (still
                // loading, or no parent window), is shown before the node is selected.
                Panels.OpenPanel(typeof(NodesPanel), true);
                ((ICustomUI)panel).SelectNode(node);
                return true;
            }
            // Reached only when Rhino returns no panel even after OpenPanel.
            return false;
        }

        // sets the specified node as the selected node in all of the visible node panels
        internal static bool ShowNode(Node node)
        {
            // Unlike ShowPanel, this overload never opens or un-hides a panel, and it skips panels
            // whose AutoSelect preference is off. The result is true if at least one panel moved
            // its selection to the node.
            bool found = false;
            // A panel with no parent window is not skipped by the visibility test below, because
            // the null-conditional chain gives null rather than false.
            foreach (NodesPanel p in Instances.ToArray().Reverse()) // reversed to get the most recently shown node first
            {
                // ignore panels that are still loading
                if (p?.Loaded == false)
                    continue;
                // ignore panels that are hidden
                if (p?.ParentWindow?.Visible == false)
                    continue;
                // autoselect must be on
                if (!p.AutoSelect)
                    continue;
                // Each qualifying panel is tried, so several panels showing the same scene can all
                // follow one selection.
                if (((ICustomUI)p).SelectNode(node))
                    found = true;
            }
            // False when no panel qualified, or when the node had no item in any qualifying
            // panel's filtered list.
            return found;
        }

        // sets the specified node as the selected node in all of the visible node panels
        internal static bool ShowNode(string id)
        {
            // Same walk as the Node overload, but each panel resolves the id in its own scene
            // through SelectNode(string).
            bool found = false;
            foreach (NodesPanel p in Instances.ToArray().Reverse()) // reversed to get the most recently shown node first
            {
                // ignore panels that are still loading
                if (p?.Loaded == false)
                    continue;
                // ignore panels that are hidden
                if (p?.ParentWindow?.Visible == false)
                    continue;
                // autoselect must be on
                if (!p.AutoSelect)
                    continue;
                // Returns false for a panel whose scene has no node with this id, or whose scene
                // is empty.
                if (((ICustomUI)p).SelectNode(id))
                    found = true;
            }
            // True if any panel found the id and moved its selection to it.
            return found;
        }

        // update the list of nodes in the panel when something changes
        internal static void UpdateNodeLists() { foreach (NodesPanel p in _instances) p.ObserveScene(); }


        //----------------------------------------------------------------------

        static List<NodesPanel> Instances { get => _instances; }


        //----------------------------------------------------------------------
        // Eto Controls

        Button _createButton;
        /// <summary>
        /// Filled by BuildCreateNodeMenu during ObserveScene and emptied by UnobserveScene. Its
        /// items are grouped into one submenu per definition category.
        /// </summary>
        ContextMenu _createNodeMenu;
        /// <summary>
        /// Each text change reruns ApplyFilter, which also writes the text into the Filter
        /// preference.
        /// </summary>
        TextBox _filterBox;
        /// <summary>
        /// Opens a context menu that is rebuilt on every click, so its check marks always reflect
        /// the current preferences.
        /// </summary>
        Button _filtersButton;
        /// <summary>
        /// Its DataStore is _filteredItems, so the list box follows every change made to that
        /// collection.
        /// </summary>
        ListBox _listBox;

        /// <summary>
        /// CreateLayout replaces the toolbar and splitter every time it runs, for example when the
        /// orientation is toggled.
        /// </summary>
        StackLayout _toolbar;
        /// <summary>
        /// Holds the node list in Panel1 and _attrsPanel in Panel2. Its Position is written back to
        /// the SplitterPos preference on every move.
        /// </summary>
        Splitter _splitter;
        /// <summary>
        /// LoadNode replaces its Content with a freshly built table each time a different node is
        /// loaded.
        /// </summary>
        Panel _attrsPanel;

        //----------------------------------------------------------------------
        // sort, filter, orientation, etc
        UI.TableLayout _outerTable;
        /// <summary>
        /// Working copy of the SortAscending preference, read in the constructor. ApplyFilter sorts
        /// by this field, not by the preference.
        /// </summary>
        bool _sortAscending = true;
        /// <summary>
        /// Taken from the Horizontal preference in the constructor and flipped by
        /// ToggleOrientation.
        /// </summary>
        Orientation _orientation;

        /// <summary>
        /// A separate scene used only to hold the preferences node. It is never the document's
        /// scene.
        /// </summary>
        Scene _prefsScene;
        /// <summary>
        /// Node.Empty until the constructor finds or creates the prefs node. Every preference
        /// property below reads and writes inputs on it.
        /// </summary>
        Node _prefsNode;
        /// <summary>
        /// The setter serializes the whole prefs scene through StorePrefs. ApplyFilter sets this on
        /// every run, so each keystroke in the filter box rewrites PlugIn.NodesPanelPrefs.
        /// </summary>
        string Filter
        {
            get { return _prefsNode["filter"].asString(); }
            set { _prefsNode["filter"] = value; StorePrefs(); }
        }
        /// <summary>
        /// Stored as a uint input (default 200) and cast to int when read.
        /// </summary>
        int SplitterPos
        {
            get { return (int)_prefsNode["splitterPos"].asUInt(); }
            set { _prefsNode["splitterPos"] = (uint)value; StorePrefs(); }
        }
        /// <summary>
        /// Defaults to false, which gives a vertical splitter orientation.
        /// </summary>
        bool Horizontal
        {
            get { return _prefsNode["splitterHorizontal"].asBool(); }
            set { _prefsNode["splitterHorizontal"] = value; StorePrefs(); }
        }
        /// <summary>
        /// Defaults to true. The static ShowNode overloads skip any panel where it is false.
        /// </summary>
        bool AutoSelect
        {
            get { return _prefsNode["autoSelect"].asBool(); }
            set { _prefsNode["autoSelect"] = value; StorePrefs(); }
        }
        /// <summary>
        /// Defaults to true. The setter only persists the value; SetSorting also updates
        /// _sortAscending and refilters.
        /// </summary>
        bool SortAscending
        {
            get { return _prefsNode["sortAscending"].asBool(); }
            set { _prefsNode["sortAscending"] = value; StorePrefs(); }
        }
        /// <summary>
        /// Besides persisting, the setter reruns ApplyFilter so the list switches between ids and
        /// display names at once.
        /// </summary>
        bool ShowNodeIDs
        {
            get { return _prefsNode["showNodeIDs"].asBool(); }
            set { _prefsNode["showNodeIDs"] = value; StorePrefs(); ApplyFilter(); }
        }


        //----------------------------------------------------------------------
        void ApplyFilter()
        {
            // Rebuilds the visible list: it sorts all items, keeps those matching the filter text,
            // refills _filteredItems in place and restores the list selection to _selectedNode.
            if (_disposed)
                return;
            
            try
            {
                // Layout is suspended while the bound collection is cleared and refilled. The
                // finally block resumes it even if filtering throws.
                SuspendLayout();
                // Persists the current filter text through the Filter setter.
                Filter = _filterBox.Text;
                bool showNodeID = ShowNodeIDs;
                // Every item gets the current id/name mode before the sort below calls ToString on
                // them.
                foreach (NodeListItem item in _allItems)
                    item.ShowNodeID = showNodeID;
                // Sorts on each item's ToString, ascending or descending according to
                // _sortAscending.
                List<NodeListItem> sortedItems = _sortAscending
                    ? _allItems.OrderBy(x => x.ToString()).ToList()
                    : _allItems.OrderByDescending(x => x.ToString()).ToList();
                // With blank filter text this copy is shown unchanged, so every sorted item stays
                // visible.
                List<NodeListItem> filteredItemsList = sortedItems.ToList();
                if (!string.IsNullOrWhiteSpace(_filterBox.Text))
                {
                    // Restarts the result list, which is rebuilt from matches only.
                    filteredItemsList.Clear();
                    string filterText = _filterBox.Text;
                    // The single word "camera" (compared with CompareNoCase) is widened so lens
                    // and sensor nodes appear alongside camera nodes.
                    if (filterText.CompareNoCase("camera") == 0)
                        filterText = "camera,lens,sensor";
                    // Splits on commas, spaces and semicolons and drops empty entries. For
                    // example, "light, mesh" becomes ["light", "mesh"].
                    List<string> filterParts = filterText.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                    // Parts are the outer loop, so results are grouped by the first part they
                    // match, in sort order within each group. With "light mesh", all light matches
                    // come first, then any mesh matches not already added.
                    foreach (string part in filterParts)
                        foreach (NodeListItem item in sortedItems)
                        {
                            // Skips items already taken by an earlier part, so an item matching
                            // several parts appears once.
                            if (filteredItemsList.Contains(item))
                                continue;
                            // An item matches when the node is of the part's type, or its type,
                            // display name or any base type contains the part text.
                            if (item.Node.isTypeOf(part)
                                || item.Node.type().ContainsNoCase(part)
                                || item.Node.displayName().ContainsNoCase(part)
                                || item.Node.bases().Any(x => x.ContainsNoCase(part)))
                                filteredItemsList.Add(item);
                        }
                }
                // Keeps the sorted order so later incremental inserts and replacements start from
                // sorted positions.
                _allItems = sortedItems;
                // The ObservableCollection is cleared and refilled rather than replaced, because
                // the list box is bound to this very instance.
                _filteredItems.Clear();
                foreach (NodeListItem item in filteredItemsList)
                    _filteredItems.Add(item);

                // Skipped while Nav is running, since Nav sets the list selection itself.
                if (!_selecting)
                {
                    // Finds _selectedNode's position in the new filtered list. It is -1 when the
                    // node was filtered out, which clears the list selection.
                    NodeListItem nodeItem = _filteredItems.FirstOrDefault(x => x.Node == _selectedNode);
                    int nodeIndex = nodeItem != null ? _filteredItems.IndexOf(nodeItem) : -1;
                    if (_listBox.SelectedIndex != nodeIndex)
                    {
                        // _selecting is raised around the assignment so the SelectedIndexChanged
                        // handler does not call SelectNode again.
                        _selecting = true;
                        _listBox.SelectedIndex = nodeIndex;
                        _selecting = false;
                    }
                }
            }
            catch (Exception ex) { bella.bella.logError($"{ex}"); }
            finally { ResumeLayout(); }
        }

        /// <summary>
        /// filter=false lets UpdateNodeList add many items and run ApplyFilter once at the end.
        /// setDocDirty marks the Rhino document modified for nodes that arrive through the
        /// observer.
        /// </summary>
        void AddItem(NodeListItem item, bool filter, bool setDocDirty)
        {
            if (_disposed)
                return;
            // New items take the current id/name display mode.
            item.ShowNodeID = ShowNodeIDs;
            // Added unsorted. Only the ApplyFilter pass places the item in sorted order and in the
            // visible list.
            _allItems.Add(item);
            // ApplyFilter re-sorts and re-filters the whole list.
            if (filter)
                ApplyFilter(); // this is kinda expensive and we only need to do it when visible
            if (setDocDirty)
                PlugIn.SetDocModified(true);
        }

        /// <summary>
        /// Removes the item from both lists without refiltering, because removal keeps the
        /// remaining order valid. It always marks the document modified.
        /// </summary>
        void RemoveItem(NodeListItem item)
        {
            if (_disposed)
                return;
            if (_allItems.Contains(item))
                _allItems.Remove(item);
            if (_filteredItems.Contains(item))
                _filteredItems.Remove(item);
            PlugIn.SetDocModified(true);
        }


        //----------------------------------------------------------------------
        // bella
        readonly uint _docSerial;
        /// <summary>
        /// Attribute editor created lazily by LoadNode and rebuilt when its document serial differs
        /// from this panel's. It follows this panel's observe and unobserve calls.
        /// </summary>
        NodePanel _nodePanel;
        /// <summary>
        /// Replaced by PlugIn.GetScene(_docSerial) in ObserveScene and set to null by Dispose.
        /// </summary>
        Scene _scene = new Scene();
        /// <summary>
        /// Node.Empty means nothing is loaded. LoadNode compares against it to skip reloading the
        /// same node.
        /// </summary>
        Node _selectedNode = Node.Empty;
        /// <summary>
        /// These four events are raised after the panel has handled the matching observer
        /// notification on the UI thread.
        /// </summary>
        internal EventHandler<Node> NodeAdded;
        internal EventHandler<Node> NodeRemoved;
        internal EventHandler<Input> InputChanged;
        internal EventHandler<Input> InputConnected;
        /// <summary>
        /// True between ObserveScene and UnobserveScene. ObserveScene checks it to detach the old
        /// handlers before attaching new ones, so no handler is attached twice.
        /// </summary>
        bool _observing;

        /// <summary>
        /// Re-entry guard shared by Nav, ApplyFilter and the list selection handler. While it is
        /// true, programmatic changes to the list selection do not trigger another SelectNode.
        /// </summary>
        bool _selecting;
        /// <summary>
        /// Subset of _allItems that passes the filter, in sorted order. It is the list box's
        /// DataStore.
        /// </summary>
        ObservableCollection<NodeListItem> _filteredItems = new ObservableCollection<NodeListItem>(); // items shown in nodes list
        /// <summary>
        /// All non-ignored nodes of the scene. It is in sort order after each ApplyFilter, and
        /// unsorted items may be appended between runs.
        /// </summary>
        List<NodeListItem> _allItems = new List<NodeListItem>(); // items shown in nodes list

        /// <summary>
        /// One observer per panel. ObserveScene points it at the current scene and UnobserveScene
        /// detaches it.
        /// </summary>
        SceneObserver _sceneObserver = new SceneObserver();

        /// <summary>
        /// Hides abstract nodes, internal nodes, and anything of type global or state, both from
        /// the node list and from the create menu.
        /// </summary>
        static bool IgnoreNode(Node node) { return node.isAbstract() || node.isInternal() || node.isTypeOf(IgnoredNodeTypes); }


        //----------------------------------------------------------------------
        // HOW THEST WE BUILDETH
        public NodesPanel(uint docSerial)
        {
            // Any exception during construction replaces the panel content with a text area
            // showing the exception, instead of the normal controls.
            try
            {
                // The serial ties this panel to one Rhino document for both the scene lookup and
                // RhinoDoc access.
                _docSerial = docSerial;
                debugout($"creating NodesPanel for doc {docSerial}");

                // create controls
                _createNodeMenu = new ContextMenu() { Style = StyleName };
                // Clicking this button shows _createNodeMenu, whose contents ObserveScene builds.
                _createButton = new Button()
                {
                    Style = StyleName,
                    Width = ButtonSize,
                    Height = ButtonSize,
                    Image = Images.GetImageForID("plusSign", s_menuItemImageSize),
                    ToolTip = "Create a new node"
                };
                // The filter box fills the toolbar width between the two fixed-size buttons; see
                // CreateLayout.
                _filterBox = new TextBox { Style = StyleName, Height = ButtonSize, PlaceholderText = "filter" };
                _filtersButton = new Button()
                {
                    Style = StyleName,
                    Width = ButtonSize,
                    Height = ButtonSize,
                    Image = Images.GetImageForID("hamburgerMenu", s_menuItemImageSize),
                    ToolTip = "Filters, sorting, and other options"
                };
                // The initial height only. The splitter sizes the list once it is laid out.
                _listBox = new ListBox { Style = StyleName, Height = 300 };
                _toolbar = new StackLayout();
                _splitter = new Splitter();
                _attrsPanel = new Panel { Padding = new Eto.Drawing.Padding(0) };
                _outerTable = new UI.TableLayout();

                // preferences
                _prefsScene = new Scene();
                // Kept valid until the stored preferences have been parsed below.
                _prefsNode = Node.Empty;

                // fix list box appearance: desaturate color and lighten/darken it a bit depending on os dark mode
                Styles.Add<ListBox>(null, c => c.BackgroundColor = UI.Darken(UI.DialogBackgroundColor, 0.32f));

                // prefs
                _prefsScene.parseDefs(@"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": {
                    ""name"": { ""type"": ""string"" },
                    ""_libID"": { ""type"": ""string"" },
                    ""_libPrefix"": { ""type"": ""string"" }
                }
            },
            ""nodePanelPrefs"": {
                ""inputs"": {
                    ""filter"": { ""type"": ""string"", ""value"": """" },
                    ""splitterPos"": { ""type"": ""uint"", ""value"": 200 },
                    ""splitterHorizontal"": { ""type"": ""bool"", ""value"": false },
                    ""autoSelect"": { ""type"": ""bool"", ""value"": true },
                    ""sortAscending"": { ""type"": ""bool"", ""value"": true },
                    ""showNodeIDs"": { ""type"": ""bool"", ""value"": false }
                }
            }
        }");
                // Stored preferences are parsed after the definitions, so their values are read
                // against the typed inputs declared above.
                _prefsScene.parse(PlugIn.NodesPanelPrefs);
                // The prefs node is found by a fixed name. When the stored text lacks it (for
                // example, on first use), it is created with the defaults from the definitions:
                // splitterPos 200, autoSelect true, sortAscending true, the others false or empty.
                _prefsNode = _prefsScene.findNode("__nodePanelPrefs__");
                if (!_prefsNode) _prefsNode = _prefsScene.createNode("nodePanelPrefs", "__nodePanelPrefs__");

                // Copies preferences into the working fields before the controls are laid out.
                _orientation = Horizontal ? Orientation.Horizontal : Orientation.Vertical;
                _sortAscending = SortAscending;
                // Set before the TextChanged handler is attached, so restoring the saved filter
                // does not run ApplyFilter on empty lists during construction.
                _filterBox.Text = Filter;

                // Event handlers
                _filterBox.TextChanged += (s, e) => ApplyFilter();
                // Shows the menu ObserveScene last built. It is empty until a scene has been
                // observed.
                _createButton.MouseDown += (s, e) => _createNodeMenu.Show();
                // The options menu is created anew on each press, so the green-dot marks read the
                // preferences at that moment.
                _filtersButton.MouseDown += (s, e) =>
                {
                    // The first entry is a plain label with no action. "None" clears the filter
                    // box, and the box's TextChanged handler refilters.
                    ContextMenu menu = new ContextMenu() {
                        Items = {
                            { new Command { MenuText = "Filter by:" } },
                            { new Command((ss, ee) => { _filterBox.Text = ""; })
                                { MenuText = "None", Image = Images.GetImageForID("x", s_menuItemImageSize) } }
                        }
                    };
                    // One filter entry per definition category of the current scene, skipping
                    // "misc.". Choosing an entry writes the category into the filter box.
                    foreach (string category in _scene.defCategories())
                        if (category.CompareNoCase("misc.") != 0)
                            menu.Items.Add(new Command((ss, ee) => { _filterBox.Text = category; })
                                { MenuText = category.Capitalized(), Image = Images.GetImageForID(category, s_menuItemImageSize) });
                    menu.Items.AddSeparator();
                    // ToggleOrientation rebuilds the splitter with the other orientation.
                    menu.Items.Add(new Command((ss, ee) => ToggleOrientation())
                    {
                        MenuText = "Toggle orientation",
                        ToolTip = "Switch the node list between top and left locations.",
                        Image = Images.GetImageForID("swapOrientation", s_menuItemImageSize)
                    });
                    // The handler receives the menu command as its sender, so ToggleAutoSelect can
                    // update that command's image.
                    menu.Items.Add(new Command((ss, ee) => ToggleAutoSelect(ss as Command))
                    {
                        MenuText = "Auto-select materials",
                        ToolTip = "Select material nodes when objects that use them are selected.",
                        Image = AutoSelect ? Images.GetImageForID("greenDot", s_menuItemImageSize) : Images.GetNullImage(s_menuItemImageSize)
                    });
                    // Toggling node ids re-labels and re-sorts the list, because the sort keys on
                    // the displayed text.
                    menu.Items.Add(new Command((ss, ee) => ToggleShowNodeIDs(ss as Command))
                    {
                        MenuText = "Display node IDs",
                        ToolTip = "Switch between the node list showing node IDs and display names.",
                        Image = ShowNodeIDs ? Images.GetImageForID("greenDot", s_menuItemImageSize) : Images.GetNullImage(s_menuItemImageSize)
                    });
                    menu.Items.AddSeparator();
                    // Only one of the two sort entries shows the green dot, chosen by
                    // _sortAscending.
                    menu.Items.Add(new Command((ss, ee) => SetSorting(true))
                    {
                        MenuText = "Sort ascending",
                        Image = _sortAscending ? Images.GetImageForID("greenDot", s_menuItemImageSize) : Images.GetNullImage(s_menuItemImageSize)
                    });
                    menu.Items.Add(new Command((ss, ee) => SetSorting(false))
                    {
                        MenuText = "Sort descending",
                        Image = _sortAscending ? Images.GetNullImage(s_menuItemImageSize) : Images.GetImageForID("greenDot", s_menuItemImageSize)
                    });
                    // The menu is discarded after use and rebuilt on the next press.
                    menu.Show();
                };
                // Binding to the ObservableCollection makes every Add, Remove and Clear on
                // _filteredItems show in the list at once.
                _listBox.DataStore = _filteredItems;
                // A selection change made by the user loads the chosen node through SelectNode.
                // The context menu is rebuilt after every change, because its entries depend on
                // the selected node.
                _listBox.SelectedIndexChanged += (s, e) => 
                {
                    if (_disposed)
                        return;
                    // Changes made while _selecting is set come from Nav or ApplyFilter and must
                    // not call SelectNode again.
                    if (!_selecting && _listBox?.SelectedValue is NodeListItem nodeItem)
                        ((ICustomUI)this).SelectNode(nodeItem.Node);
                    BuildNodeListContextMenu();
                };
                // A primary-button double-click opens the rename dialog for the selected item.
                _listBox.MouseDoubleClick += (s, e) =>
                {
                    if (e.Buttons == MouseButtons.Primary)
                        Rename(_listBox?.SelectedValue as NodeListItem);
                };

                // create layout
                CreateLayout();

                // register this instance if it's not already registered
                if (!_instances.Contains(this))
                    _instances.Add(this);
            }
            catch (Exception ex) { Content = new Eto.Forms.TextArea { Text = $"NodesPanel ctor: {ex}" }; }
        }

        protected override void Dispose(bool disposing)
        {
            // Runs its body once, on the first disposing call. Removing the panel from _instances
            // stops the static helpers from routing nodes to it.
            if (!_disposed && disposing)
            {
                // unregister this instance if it's registered
                if (_instances.Contains(this))
                    _instances.Remove(this);
                debugout("Dispose(disposing=true)");
                _disposed = true;
                _selectedNode = Node.Empty;
                // Passes disposing=true, because UnobserveScene otherwise returns early once
                // _disposed is set.
                UnobserveScene(true);
                _scene = null;
            }
            // only Rhino can close our window. When Rhino is closing, we allow it to do so. When we are closing, we won't allow that.
            if (disposing && RhinoApp.IsClosing)
                base.Dispose(disposing);
        }

        //----------------------------------------------------------------------

        Dictionary<string, Dictionary<string, List<Node>>> BuildNodeCategoryMap(Scene scene, StringVector accepted)
        {
            // Builds a map of category to three lists keyed "smart", "cat" and "etc", holding the
            // scene's non-abstract, non-internal definitions. When accepted is not empty, only
            // definitions of those types are kept.
            debugout("BuildNodeCategoryMap");
            // get nodes and categorize them into a dictionary of this form: categories<category, Dictionary<subcategory, List<Def>>>
            var catmap = new Dictionary<string, Dictionary<string, List<Node>>>();
            // Both filters are fixed, so abstract and internal definitions are always dropped.
            bool notAbstract = true;
            bool includeInternal = false;
            var categories = scene.defCategories();
            var defmap = new Dictionary<string, List<Node>>();
            foreach (string category in categories)
            {
                // Definitions are collected per category in a first pass, and the second pass
                // sorts them into the three lists.
                var defs = scene.defs(category).ToList();
                if (notAbstract)
                    defs = defs.Where(x => !x.isAbstract()).ToList();
                if (!includeInternal)
                    defs = defs.Where(x => !x.isInternal()).ToList();
                defmap[category] = defs;
            }
            foreach (string category in categories)
            {
                if (!defmap.ContainsKey(category))
                    continue;
                List<Node> defList = defmap[category];
                // Categories with no remaining definitions get no entry, so BuildCreateNodeMenu
                // skips them.
                if (defList.Count == 0)
                    continue;
                if (!catmap.ContainsKey(category))
                {
                    // Every category present in the map has all three keys, which
                    // BuildCreateNodeMenu reads without checking.
                    catmap[category] = new Dictionary<string, List<Node>>();
                    catmap[category]["smart"] = new List<Node>();
                    catmap[category]["cat"] = new List<Node>();
                    catmap[category]["etc"] = new List<Node>();
                }
                List<Node> smart = catmap[category]["smart"];
                List<Node> cat = catmap[category]["cat"];
                List<Node> etc = catmap[category]["etc"];
                foreach (Node def in defList)
                {
                    // if the acceptable paths are specified then the type must match
                    if (accepted.empty() == false && def.isTypeOf(accepted) == false)
                        continue;
                    // For camera, definitions of type camera, sensor or lens go into "cat", and
                    // everything else into "etc".
                    if (category == "camera")
                    {
                        if (def.isTypeOf(new StringVector { "camera", "sensor", "lens" }))
                            cat.Add(def);
                        else
                            etc.Add(def);
                    }
                    else if (category == "material")
                    {
                        // When the only accepted type is "layer", sheet materials are left out.
                        // "smart" types are taken first, then types of the category itself, then
                        // the rest.
                        if (accepted.Count == 1 && accepted.front() == "layer" && def.type() == "sheet")
                            continue;
                        if (def.isTypeOf("smart"))
                            smart.Add(def);
                        else if (def.isTypeOf(category))
                            cat.Add(def);
                        else
                            etc.Add(def);
                    }
                    else
                    {
                        // For other categories, sheet types are left out whenever "layer" is among
                        // the accepted types. With the empty list ObserveScene passes, neither
                        // layer rule applies and every definition is kept.
                        if (accepted.contains("layer") && def.isTypeOf("sheet"))
                            continue;
                        if (def.isTypeOf(category))
                            cat.Add(def);
                        else
                            etc.Add(def);
                    }
                }
            }
            return catmap;
        }

        /// <summary>
        /// Adds one submenu per category in the scene's category order, with entries in three
        /// groups separated where the counts allow. Choosing an entry calls onDefSelected with the
        /// definition's type name.
        /// </summary>
        internal void BuildCreateNodeMenu(ContextMenu menu, Scene scene, Dictionary<string, Dictionary<string, List<Node>>> defsByCat, Action<string> onDefSelected)
        {
            debugout("BuildCreateNodeMenu");

            foreach (string category in scene.defCategories())
            {
                if (!defsByCat.ContainsKey(category))
                    continue;
                var dictionary = defsByCat[category];
                List<Node> smart = dictionary["smart"];
                List<Node> cat = dictionary["cat"];
                List<Node> etc = dictionary["etc"];
                List<Command> items = new List<Command>();
                // Smart definitions are reordered so that uber or principled, pbr and
                // quickMaterial types come first in the order met, followed by the other smart
                // types.
                if (smart.Count > 0)
                {
                    List<Node> topDefs = new List<Node>();
                    List<Node> otherSmartDefs = new List<Node>();
                    foreach (Node def in smart)
                    {

                        if (def.isTypeOf(new StringVector { "uber", "principled" }))
                        {
                            topDefs.Add(def);
                        }
                        else if (def.isTypeOf("pbr"))
                        {
                            topDefs.Add(def);
                        }
                        else if (def.isTypeOf("quickMaterial"))
                        {
                            topDefs.Add(def);
                        }
                        else if (def.isTypeOf("refMaterial"))
                        {
                            // refMaterial is moved to the front of the "etc" group. This changes
                            // the list stored in defsByCat itself.
                            etc.Insert(0, def); // move ref mat to other instead of pinning at top
                        }
                        else
                        {
                            otherSmartDefs.Add(def);
                        }

                    }
                    // The other smart types are appended only after the loop, so the pinned types
                    // keep the top of the submenu.
                    foreach (Node x in otherSmartDefs) // have to do this so that topDefs are first
                        topDefs.Add(x);
                    // if the accepted arg was an array that included multiple items,
                    // the order of topDef list is kinda arbitrary, that's probably ok
                    AddNodeEntries(topDefs, items);
                }
                if (cat.Count > 0)
                {
                    // A null entry stands for a separator. The test counts the raw smart list, so
                    // a category whose only smart definition is refMaterial (count 1) gets no
                    // separator here.
                    if (smart.Count > 1)
                        items.Add(null);
                    AddNodeEntries(cat, items);
                }
                if (etc.Count > 0)
                {
                    // For example, with smart=0 and cat=1, no separator is put before the etc
                    // group.
                    if (smart.Count + cat.Count > 1)
                        items.Add(null);
                    AddNodeEntries(etc, items);
                }
                if (items.Count > 0)
                {
                    // The submenu title is the category in title case.
                    var submenu = menu.Items.GetSubmenu(category.ToTitleCase(), 0, true, true);
                    submenu.Image = Images.GetImageForID(category, s_menuItemImageSize, "misc");
                    foreach (Command item in items)
                        if (item == null)
                            submenu.Items.AddSeparator();
                        else
                            submenu.Items.Add(item);
                }
            }
            // Repeats the IgnoreNode test, so global, state, abstract and internal definitions
            // never become menu entries. Each command captures its own def and passes def.type()
            // to the callback.
            void AddNodeEntries(List<Node> defs, List<Command> items)
            {
                foreach (Node def in defs)
                {
                    if (IgnoreNode(def))
                        continue;
                    items.Add(new Command((s, e) => onDefSelected(def.type()))
                    {
                        MenuText = def.label(),
                        Image = Images.GetImageForNode(def, s_menuItemImageSize)
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds both lists from the current scene's nodes, leaving out ignored ones.
        /// </summary>
        void UpdateNodeList()
        {
            if (_disposed)
                return;
            debugout("UpdateNodeList");
            // make a ListItem for each bella node and assign the list of ListItems to the dropdown's datastore
            _allItems.Clear();
            _filteredItems.Clear();
            foreach (Node node in _scene.nodes())
                if (IgnoreNode(node) == false)
                    AddItem(new NodeListItem(node), false, false);
            ApplyFilter();
        }

        /// <summary>
        /// Attaches the panel to the current scene for its document, then rebuilds the create menu
        /// and node list when needed and restores the selection.
        /// </summary>
        void ObserveScene()
        {
            if (_disposed)
                return;
            debugout($"ObserveScene (observing={_observing})");

            try
            {
                SuspendLayout();
                // The previous scene and observing state decide whether the UI must be rebuilt
                // below.
                Scene previousScene = _scene;
                bool wasObserving = _observing;
                // Detaching first keeps handlers from being attached twice. UnobserveScene also
                // empties the lists and create menu, which is why wasObserving forces a rebuild.
                if (_observing)
                    UnobserveScene(false);
                _observing = true;
                // The scene may differ from the previous one, for example after the document's
                // scene has been replaced.
                _scene = PlugIn.GetScene(_docSerial);
                _sceneObserver.Observe(_scene);
                _sceneObserver.NodeAdded += OnNodeAdded;
                _sceneObserver.NodeRemoved += OnNodeRemoved;
                _sceneObserver.InputChanged += OnInputChanged;
                _sceneObserver.InputConnected += OnInputConnected;
                // The attribute editor is pointed at the same scene as the list.
                _nodePanel?.ObserveScene();

                // rebuild the ui when refreshing, when the scene changed, or when the list is empty
                if (wasObserving || _scene != previousScene || _allItems.Count == 0)
                {
                    // The create menu is rebuilt from the scene's current definitions.
                    _createNodeMenu.Items.Clear();
                    // An empty accepted list places no type restriction on BuildNodeCategoryMap.
                    StringVector accepted = new StringVector();
                    var defsByCat = BuildNodeCategoryMap(_scene, accepted);
                    // Menu callback: it creates a node of the chosen type, then selects it. The
                    // list item is looked up afterwards, and if the node has no item yet the index
                    // is -1 and the list selection is left unchanged.
                    BuildCreateNodeMenu(_createNodeMenu, _scene, defsByCat, new Action<string>(type =>
                    {
                        // create the node
                        Node node = _scene.createNode(type);
                        // select the node
                        ((ICustomUI)this).SelectNode(node);
                        // select or deselect the list box item
                        NodeListItem nodeItem = _filteredItems.FirstOrDefault(x => x.Node == node);
                        int nodeIndex = nodeItem == null ? -1 : _filteredItems.IndexOf(nodeItem);
                        if (nodeIndex >= 0)
                            _listBox.SelectedIndex = nodeIndex;
                    }));
                    // create nodes
                    UpdateNodeList();
                }
                // restore ux state
                if (_selectedNode && _allItems.Any(x => x?.Node == _selectedNode))
                    ((ICustomUI)this).SelectNode(_selectedNode);
                else
                    if (_filteredItems.Count > 0)
                    _listBox.SelectedIndex = 0;
            }
            catch (Exception ex) { bella.bella.logError($"{ex}"); }
            finally { ResumeLayout(); }
        }

        /// <summary>
        /// Empties the create menu and both lists, and detaches from the scene only if currently
        /// observing. After disposal it runs only when called from Dispose.
        /// </summary>
        void UnobserveScene(bool disposing)
        {
            if (_disposed && !disposing)
                return;
            debugout($"UnobserveScene (observing={_observing})");
            try
            {
                // visually clear the ui
                _createNodeMenu.Items.Clear();
                // The lists are cleared even when not observing, so an unloaded panel shows an
                // empty list.
                _allItems.Clear();
                _filteredItems.Clear();
                if (_observing)
                {
                    // The flag is cleared first, so a repeated call skips the detach.
                    _observing = false;
                    _sceneObserver.Unobserve();
                    _sceneObserver.NodeAdded -= OnNodeAdded;
                    _sceneObserver.NodeRemoved -= OnNodeRemoved;
                    _sceneObserver.InputChanged -= OnInputChanged;
                    _sceneObserver.InputConnected -= OnInputConnected;
                    // The attribute editor stops observing too, and receives the same disposing
                    // flag.
                    _nodePanel?.UnobserveScene(disposing);
                }
            }
            catch (Exception ex) { bella.bella.logError($"{ex}"); }
        }

        /// <summary>
        /// Nodes added to the scene get a list item, unless they are ignored types or already
        /// listed.
        /// </summary>
        void OnNodeAdded(object sender, Node node)
        {
            if (_disposed)
                return;
            debugout("node added (a): " + node.name());
            // List and control updates from observer callbacks are posted through
            // util.RunAsyncOnUIThread2.
            util.RunAsyncOnUIThread2(() =>
            {
                debugout("node added (b): " + node.name());
                if (IgnoreNode(node))
                    return;
                // create a ListItem for the node
                if (_allItems.FirstOrDefault(x => x.Node == node) == null)
                    AddItem(new NodeListItem(node), true, true); // update the filtered items list
                // The event is raised even when an item already existed for the node.
                NodeAdded?.Invoke(this, node);
            });
        }

        /// <summary>
        /// Removes the node's item if there is one and marks the document modified.
        /// </summary>
        void OnNodeRemoved(object sender, Node node)
        {
            if (_disposed)
                return;
            debugout("node removed (a): " + node.name());
            util.RunAsyncOnUIThread2(() =>
            {
                debugout("node removed (b): " + node.name());
                // delete the list item for the node
                NodeListItem nodeItem = _allItems.FirstOrDefault(x => x.Node == node);
                // Ignored node types have no item, so for them nothing is removed, but the
                // document is still marked modified below.
                if (nodeItem != null)
                    RemoveItem(nodeItem);
                // set doc modified
                PlugIn.SetDocModified(true);
                NodeRemoved?.Invoke(this, node);
            });
        }

        /// <summary>
        /// When an input that affects node names changes, the item of the currently selected node
        /// is swapped for a fresh one so its label updates in place.
        /// </summary>
        void OnInputChanged(object sender, Input input)
        {
            if (_disposed)
                return;
            debugout("input changed (a): " + input.path());
            util.RunAsyncOnUIThread2(() =>
            {
                debugout("input changed (b): " + input.path());
                if (util.AffectsNodeName(input))
                {
                    // The lookup uses _selectedNode, not the node that owns the changed input.
                    NodeListItem selectedItem = _allItems.FirstOrDefault(x => x.Node == _selectedNode);
                    if (selectedItem != null)
                    {
                        // A new item is swapped in so the ObservableCollection raises a change and
                        // the list redraws the label.
                        NodeListItem newItem = new NodeListItem(_selectedNode);
                        // The item keeps its position. The list is not re-sorted by the new name
                        // until the next ApplyFilter.
                        int viewIndex = _allItems.IndexOf(selectedItem);
                        _allItems.RemoveAt(viewIndex);
                        _allItems.Insert(viewIndex, newItem);
                        int modelIndex = _filteredItems.IndexOf(selectedItem);
                        if (modelIndex >= 0)
                        {
                            _filteredItems.RemoveAt(modelIndex);
                            _filteredItems.Insert(modelIndex, newItem);
                            // The selection is set back to the replaced row, since the swap
                            // replaced the selected item.
                            _listBox.SelectedIndex = modelIndex;
                        }
                    }
                }
                // set doc modified
                PlugIn.SetDocModified(true);
                InputChanged?.Invoke(this, input);
            });
        }

        /// <summary>
        /// Only marks the document modified and forwards the event. The list is not changed by
        /// connections.
        /// </summary>
        void OnInputConnected(object sender, Input input)
        {
            if (_disposed)
                return;
            debugout("input connected (a): " + input.path());
            util.RunAsyncOnUIThread2(() =>
            {
                debugout("input connected (b): " + input.path());
                // set doc modified
                PlugIn.SetDocModified(true);
                InputConnected?.Invoke(this, input);
            });
        }

        /// <summary>
        /// Loads the given node into the attribute pane and moves the list selection to its item.
        /// Returns true only when the list selection moved to a different item.
        /// </summary>
        bool Nav(Node select = null)
        {
            // Calls made while another selection is in progress are rejected, which stops
            // selection handlers from bouncing back and forth.
            if (_disposed || _selecting)
                return false;
            debugout($"Nav");
            // _selecting stays raised while this block runs, so list selection changes made here
            // are ignored by the list box handler.
            using (new BoolScope(() => _selecting = true, () => _selecting = false))
            {
                Node node = select;

                // ignore empty nodes, a null node clears the selection below
                if (node != null && bella.bella.isNull(node))
                    return false;

                // find item that matches the node
                NodeListItem nodeItem = _filteredItems.FirstOrDefault(x => x.Node == node);

                // if no item matches, clear the selection
                if (nodeItem == null)
                {
                    // The node is absent or filtered out, so the list selection is cleared while
                    // the node is still loaded. For example, with filter "light", selecting a
                    // material shows its attributes with no list row selected.
                    _listBox.SelectedValue = null;
                    LoadNode(node);
                    return false;
                }

                // if that item is already selected, no nave needed
                if (nodeItem.Node == _selectedNode)
                    return false;

                // fetch the index
                int index = _filteredItems.IndexOf(nodeItem);
                // Keeps the same fallback as the missing-item case if the item has no index.
                if (index < 0)
                {
                    _listBox.SelectedValue = null;
                    LoadNode(node);
                    return false;
                }

                // load the node
                LoadNode(node);

                // set selection
                if (_listBox.SelectedIndex != index) // this causes the node to load, which is redundant bc we call load node above
                    _listBox.SelectedIndex = index;
                return true;
            }
        }

        /// <summary>
        /// Selection by node always goes through Nav.
        /// </summary>
        bool ICustomUI.SelectNode(Node node)
        {
            return Nav(node);
        }

        /// <summary>
        /// Looks up the id in this panel's own scene. It returns false when disposed, when the
        /// scene has no nodes, or when no node has the id.
        /// </summary>
        bool ICustomUI.SelectNode(string id)
        {
            if (_disposed)
                return false;
            if (_scene?.nodeCount() == 0)
                return false;
            Node node = _scene.findNode(id);
            // Node tests as true only when the lookup found a node.
            return node ? ((ICustomUI)this).SelectNode(node) : false;
        }


        //----------------------------------------------------------------------

        void StorePrefs()
        {
            // The whole prefs scene is written as text into PlugIn.NodesPanelPrefs, which the
            // constructor parses on the next construction.
            if (_disposed)
                return;
            PlugIn.NodesPanelPrefs = _prefsScene.serialize();
        }


        //----------------------------------------------------------------------

        void CreateLayout()
        {
            if (_disposed)
                return;
            debugout("CreateLayout");
            // Built anew on each call, so the current orientation and splitter position take
            // effect. The same buttons, filter box, list box and attribute panel are reused.
            _toolbar = new StackLayout //- Toolbar
            {
                Spacing = 0,
                Orientation = Orientation.Horizontal,
                Items = { _createButton, _filterBox, _filtersButton }
            };
            // With items [create, filter, options], index Count - 2 is the filter box, which takes
            // the spare width.
            _toolbar.Items[_toolbar.Items.Count - 2].Expand = true;
            // Each pane has a minimum size of 100. The position comes from the stored preference.
            _splitter = new Splitter //- Splitter
            {
                Orientation = _orientation,
                Panel1MinimumSize = 100,
                Panel2MinimumSize = 100,
                SplitterWidth = 5,
                Position = SplitterPos,
                Panel1 = _listBox,
                Panel2 = _attrsPanel
            };
            // Every splitter move is persisted, which rewrites the whole prefs string.
            _splitter.PositionChanged += (s, e) => { SplitterPos = _splitter.Position; };

            // lay out the panel
            SetContent();
        }

        void ClearContent()
        {
            if (_disposed)
                return;
            // OnUnLoad uses this to drop the layout while the panel is hidden.
            Content = null;
        }

        void SetContent()
        {
            if (_disposed)
                return;
            // A new two-row table: toolbar on top, splitter below it with a 4-pixel gap.
            Content = new UI.TableLayout
            {
                Padding = new Eto.Drawing.Padding(0, 4, 0, 0),
                Spacing = new Eto.Drawing.Size(0, 4),
                Rows = { _toolbar, _splitter }
            };
            // The position is applied again after the splitter is placed in the new content.
            _splitter.Position = SplitterPos;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            if (_disposed)
                return;
            debugout("OnUnLoad");
            // Unloading detaches from the scene and drops the layout. OnLoad and OnLoadComplete
            // restore both.
            UnobserveScene(false);
            ClearContent();
            base.OnUnLoad(e);
        }
        
        protected override void OnLoad(EventArgs e) 
        {
            if (_disposed)
                return;
            debugout("OnLoad");
            // Each load re-attaches to the document's scene and rebuilds the lists and create
            // menu.
            ObserveScene();
            base.OnLoad(e);
        }
        protected override void OnLoadComplete(EventArgs e) 
        {
            if (_disposed)
                return;
            debugout("OnLoadComplete");
            // Restores the content that OnUnLoad removed.
            SetContent();
            base.OnLoadComplete(e);
        }


        //----------------------------------------------------------------------

        void ToggleOrientation()
        {
            if (_disposed)
                return;
            // Flips the orientation, stores it as the Horizontal preference, then rebuilds the
            // layout so the splitter uses it.
            _orientation = _orientation == Orientation.Horizontal ? Orientation.Vertical : Orientation.Horizontal;
            Horizontal = _orientation == Orientation.Horizontal;
            CreateLayout();
        }

        void ToggleAutoSelect(Command cmd)
        {
            if (_disposed)
                return;
            // Changes which panels the static ShowNode overloads will drive.
            AutoSelect = !AutoSelect;
            if (cmd != null)
                cmd.Image = AutoSelect ? Images.GetImageForID("greenDot", s_menuItemImageSize) : Images.GetNullImage(s_menuItemImageSize);
        }

        void ToggleShowNodeIDs(Command cmd)
        {
            if (_disposed)
                return;
            // The setter already refilters. The ApplyFilter call below then runs once more.
            ShowNodeIDs = !ShowNodeIDs;
            if (cmd != null)
                cmd.Image = ShowNodeIDs ? Images.GetImageForID("greenDot", s_menuItemImageSize) : Images.GetNullImage(s_menuItemImageSize);
            ApplyFilter();
        }

        void SetSorting(bool ascending)
        {
            if (_disposed)
                return;
            // The field drives sorting, and the preference makes the choice persist.
            _sortAscending = ascending;
            SortAscending = _sortAscending;
            ApplyFilter();
        }


        //----------------------------------------------------------------------

        void BuildNodeListContextMenu()
        {
            // Rebuilds the list box context menu for the selected item, or for _selectedNode's
            // item when nothing is selected. The menu has a header, type-specific actions, then
            // Copy, Paste, Clone, Rename and Delete.
            if (_disposed)
                return;

            debugout("BuildNodeListContextMenu");

            if (_listBox == null)
                return;
            // The old menu is dropped first. With an empty filtered list the box is left with no
            // context menu at all.
            _listBox.ContextMenu = null;
            if (_filteredItems?.Count == 0)
                return;
            _listBox.ContextMenu = new ContextMenu();

            // Falls back to the loaded node's row when the list has no selected value.
            NodeListItem nli = _listBox?.SelectedValue as NodeListItem;
            if (nli == null)
                nli = _filteredItems.ToList().FirstOrDefault(x => x.Node == _selectedNode);

            // The header is a disabled entry showing the node name cut to 24 characters.
            if (nli?.Node != null && bella.bella.isNull(nli.Node) == false)
            {
                string name = nli.Node.displayName().Shorten(24);
                _listBox.ContextMenu.Items.Add(new Command { MenuText = name, Image = Images.GetImageForNode(nli.Node, s_menuItemImageSize), Enabled = false });
                _listBox.ContextMenu.Items.AddSeparator();
            }

            // Material nodes act on Rhino objects through a linked Bella ref material, which the
            // first two actions create if none exists yet.
            if (nli?.Node?.isTypeOf("material") == true)
            {
                _listBox.ContextMenu.Items.Add(new Command((ss, ee) => {
                    if (_disposed)
                        return;
                    try
                    {
                        RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_docSerial);
                        List<BellaRefMaterial> rms = GetBellaRefMats(nli.Node, doc, true);
                        if (rms?.FirstOrDefault() is RenderContent rc)
                        {
                            // For Rhino major versions below 7, the assign command is run without
                            // the _Pause, per-face and block options. Version 7 and later pass
                            // them.
                            if (RhinoApp.Version.Major < 7)
                            {
                                string contentString = util.GetCommandStringValue(rc.Id);
                                string script = $"!_NoEcho -_RenderAssignMaterialToObjects {contentString} _Enter";
                                RhinoApp.RunScript(script, false);
                            }
                            else
                            {
                                string contentString = util.GetCommandStringValue(rc.Id);
                                string script = $"!_NoEcho -_RenderAssignMaterialToObjects _Pause _PerFaceMaterials=a _RecurseIntoBlocks=a {contentString} _Enter";
                                RhinoApp.RunScript(script, false);
                            }
                        }
                    }
                    catch (Exception ex) { bella.bella.logError($"{ex}"); }
                })
                {
                    MenuText = "Assign to objects",
                    Image = Images.GetImageForID("refMaterial", s_menuItemImageSize)
                });
                _listBox.ContextMenu.Items.Add(new Command((ss, ee) => {
                    if (_disposed)
                        return;
                    try
                    {
                        RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_docSerial);
                        List<BellaRefMaterial> rms = GetBellaRefMats(nli.Node, doc, true);
                        if (rms?.FirstOrDefault() is RenderContent rc)
                        {
                            // The material is assigned to the layers of the selected objects. For
                            // example, three objects on layers 2, 2 and 5 lead to two commands,
                            // for layers 2 and 5.
                            List<RhinoObject> selObjects = doc?.Objects.GetSelectedObjects(false, false).ToList();
                            if (selObjects.Count > 0)
                            {
                                List<int> indices = selObjects.Select(x => x.Attributes.LayerIndex).Distinct().ToList();
                                foreach (int index in indices)
                                {
                                    Layer layer = doc.Layers.FindIndex(index);
                                    // Layer indices that resolve to no layer are skipped.
                                    if (layer == null)
                                        continue;
                                    string layerName = util.GetCommandStringValue(layer.Name);
                                    string contentString = util.GetCommandStringValue(rc.Id);
                                    string script = $"!_NoEcho -_RenderAssignMaterialToLayer {contentString} {layerName} _Enter";
                                    RhinoApp.RunScript(script, false);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { bella.bella.logError($"{ex}"); }
                })
                {
                    MenuText = "Assign to object layers",
                    Image = Images.GetImageForID("layers", s_menuItemImageSize)
                });
                // select material objects command
                _listBox.ContextMenu.Items.Add(new Command((ss, ee) => {
                    try
                    {
                        RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_docSerial);
                        // Selecting objects never creates a ref material. With none linked,
                        // nothing is selected.
                        List<BellaRefMaterial> rms = GetBellaRefMats(nli.Node, doc, false);
                        if (rms.Count == 0)
                            return;
                        // Keeps the objects whose material is one of the linked ref materials.
                        List<ObjRef> objs = util.ObjectList(doc)
                            .Where(x => x != null && x.GetMaterial() != null)
                            .Where(x => rms.Contains(x.GetMaterial()))
                            .Select(x => new ObjRef(x)).ToList();
                        if (objs.Count > 0)
                        {
                            // The matches are selected and the views redrawn so the selection
                            // shows.
                            doc.Objects.Select(objs, true);
                            doc?.Views?.Redraw();
                        }
                    }
                    catch (Exception ex) { bella.bella.logError($"{ex}"); }
                })
                {
                    MenuText = "Select object(s)",
                    Image = Images.GetImageForID("autoSelectOn", s_menuItemImageSize)
                });
            }
            else if (nli?.Node?.isTypeOf(new StringVector { "grass", "displacementMap" }) == true)
            {
                // Grass and displacement nodes are assigned through the _BellaObjectProperties
                // command, with an argument chosen by the node type and the node id.
                _listBox.ContextMenu.Items.Add(new Command((ss, ee) => {
                    if (_disposed)
                        return;
                    try
                    {
                        string arg = nli.Node.isTypeOf("grass") ? "_grass" : "_displacement";
                        string nodeID = util.GetCommandStringValue(nli.Node.id());
                        RhinoApp.RunScript($"!_NoEcho -_BellaObjectProperties {arg} {nodeID} _Enter", false);
                    }
                    catch (Exception ex) { bella.bella.logError($"{ex}"); }
                })
                {
                    MenuText = "Assign to objects",
                    Image = Images.GetImageForID("refMaterial", s_menuItemImageSize)
                });
                // select material objects command
                _listBox.ContextMenu.Items.Add(new Command((ss, ee) => {
                    if (_disposed)
                        return;
                    try
                    {
                        RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_docSerial);
                        // Finds objects whose stored "bella.mesh.grass" or
                        // "bella.mesh.displacement" value equals this node's id.
                        List<ObjRef> objs = util.ObjectList(doc)
                            .Where(x => UI.GetValue(x, "bella.mesh.grass", "") == nli.Node.id() || UI.GetValue(x, "bella.mesh.displacement", "") == nli.Node.id())
                            .Select(x => new ObjRef(x)).ToList();
                        if (objs.Count > 0)
                        {
                            doc.Objects.Select(objs, true);
                            doc?.Views?.Redraw();
                        }
                    }
                    catch (Exception ex) { bella.bella.logError($"{ex}"); }
                })
                {
                    MenuText = "Select object(s)",
                    Image = Images.GetImageForID("autoSelectOn", s_menuItemImageSize)
                });
            }

            if (nli?.Node?.isTypeOf("material") == true)
            {
                // The previews entry only looks up linked ref materials and never creates one. It
                // is checked when any of them has previews on, and disabled when none exist.
                RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_docSerial);
                var rms = doc?.RenderMaterials.Where(x => x.AsRefMaterial()?.GetNode(false) == nli.Node).Select(x => x as BellaRefMaterial).ToList();
                bool enabled = rms?.Any(x => x?.GetPreviews() ?? false) ?? false;
                // TogglePreviews flips each linked material and then rebuilds this menu so the
                // check mark matches.
                _listBox.ContextMenu.Items.Add(new Command((ss, ee) => TogglePreviews(rms))
                {
                    MenuText = "Previews enabled",
                    Image = enabled ? Images.GetImageForID("greenDot", s_menuItemImageSize) : Images.GetNullImage(s_menuItemImageSize),
                    Enabled = rms?.Count > 0
                });
            }

            // A separator is added only when entries were added above it.
            if (_listBox.ContextMenu.Items.Count > 0)
                _listBox.ContextMenu.Items.AddSeparator();

            // Copy, Paste, Clone, Rename and Delete are enabled only when an item was resolved
            // above.
            MenuItem copyItem = _listBox.ContextMenu.Items.Add(new Command((ss, ee) => { Copy(nli); })
            {
                MenuText = "Copy",
                Image = Images.GetImageForID("copy", s_menuItemImageSize),
                Enabled = nli != null
            });
            _listBox.ContextMenu.Items.Add(new Command((ss, ee) => { Paste(); })
            {
                MenuText = "Paste",
                Image = Images.GetImageForID("paste", s_menuItemImageSize),
                Enabled = nli != null
            });
            // Clone offers this node alone or this node with its dependencies, passed to cloneNode
            // as withDeps.
            ButtonMenuItem cloneItems = _listBox.ContextMenu.Items.GetSubmenu("Clone", 0, true, true);
            cloneItems.Image = Images.GetImageForID("clone", s_menuItemImageSize);
            cloneItems.Items.Add(new Command((ss, ee) => { Clone(nli, false); })
            {
                MenuText = "This node",
                Image = Images.GetImageForID("cloneOne", s_menuItemImageSize),
                Enabled = nli != null
            });
            cloneItems.Items.Add(new Command((ss, ee) => { Clone(nli, true); })
            {
                MenuText = "With dependencies",
                Image = Images.GetImageForID("cloneAll", s_menuItemImageSize),
                Enabled = nli != null
            });
            _listBox.ContextMenu.Items.AddSeparator();
            _listBox.ContextMenu.Items.Add(new Command((ss, ee) => { Rename(nli); })
            {
                MenuText = "Rename",
                Image = Images.GetImageForID("string", s_menuItemImageSize),
                Enabled = nli != null
            });
            _listBox.ContextMenu.Items.Add(new Command((ss, ee) => { Delete(nli); })
            {
                MenuText = "Delete",
                Image = Images.GetImageForID("x", s_menuItemImageSize),
                Enabled = nli != null
            });

            // Returns the ref materials in the document linked to the captured nli.Node. With
            // allowCreate set and none found, it creates, links and adds one.
            List<BellaRefMaterial> GetBellaRefMats(Node node, RhinoDoc doc, bool allowCreate)
            {
                if (doc == null)
                    return new List<BellaRefMaterial>();
                var rms = doc?.RenderMaterials.Where(x => x.AsRefMaterial()?.GetNode(false) == nli.Node).Select(x => x as BellaRefMaterial).ToList();
                if (!allowCreate)
                    return rms ?? new List<BellaRefMaterial>();
                if (rms?.Count < 1)
                {
                    // The new material has previews on, is named "ref [display name]" with the
                    // name cut to 24 characters, and is added to the document's render materials.
                    if (Types.Create(new Guid("2A347605-3E88-4CF3-BBD0-D7CD32EFDDFF"), doc) is BellaRefMaterial rm)
                    {
                        rms.Add(rm);
                        rm.SetNode(nli.Node);
                        rm.SetPreviews(true);
                        rm.Name = $"ref [{nli.Node.displayName().Shorten(24)}]";
                        doc.RenderMaterials.Add(rm);
                    }
                }
                // Creation failed, so an error is logged and an empty list returned, which makes
                // the callers do nothing.
                if (rms?.Count < 1)
                {
                    bella.bella.logError("Failed to create corresponding Bella Ref Material");
                    return new List<BellaRefMaterial>();
                }
                return rms ?? new List<BellaRefMaterial>();
            }
        }

        void TogglePreviews(List<BellaRefMaterial> rms)
        {
            // Every linked ref material flips its own preview state.
            rms?.ForEach(x => { x?.TogglePreviews(); });
            // The menu is rebuilt so the "Previews enabled" mark reflects the new state.
            BuildNodeListContextMenu();
        }

        void Copy(NodeListItem nli)
        {
            if (_disposed)
                return;
            // The node's serialized text goes to the clipboard. Paste imports that text back into
            // the scene.
            Clipboard.Instance.Text = nli?.Node?.serialize();
        }

        void Paste()
        {
            if (_disposed)
                return;
            // Blank clipboard text only logs a warning, and anything else is handed to the scene's
            // import.
            string s = Clipboard.Instance?.Text;
            if (s.IsNullOrWhiteSpace())
            {
                bella.bella.logWarning("There is currently no text on the clipboard.");
            }
            else
                _scene.import(s);
        }

        void Clone(NodeListItem nli, bool withDeps)
        {
            if (_disposed)
                return;
            // A missing or null node is reported with a warning instead of being cloned.
            if (nli?.Node == null || bella.bella.isNull(nli.Node))
            {
                bella.bella.logWarning("There is currently no selected node to clone.");
            }
            else
                _scene.cloneNode(nli.Node, withDeps);
        }

        void Rename(NodeListItem nli)
        {
            if (_disposed)
                return;
            // The same null checks as Clone and Delete guard the rename.
            if (nli?.Node == null || bella.bella.isNull(nli.Node))
            {
                bella.bella.logWarning("There is currently no selected node to rename.");
            }
            else
            {
                try
                {
                    bool ok = true;
                    // The text box starts with the current display name.
                    TextBox text = new TextBox { Style = StyleName, Text = nli.Node.displayName() };
                    Dialog dlg = new Dialog()
                    {
                        Title = "Rename node",
                        BackgroundColor = UI.DialogBackgroundColor,
                        MinimumSize = new Eto.Drawing.Size(200, 0),
                        Padding = new Eto.Drawing.Padding(12),
                        Content = text,
                    };
                    // Escape cancels the rename. Tab or Enter closes the dialog and keeps the
                    // text. Closing the dialog any other way also keeps ok true, so the text is
                    // applied.
                    text.KeyUp += (s, e) => {
                        if (_disposed)
                            return;
                        switch (e.Key)
                        {
                            case Keys.Escape: ok = false; dlg.Close(); break;
                            case Keys.Tab:
                            case Keys.Enter: dlg.Close(); break;
                        }
                    };
                    // Blocks until the dialog closes.
                    dlg.ShowModal(this);
                    if (ok)
                    {
                        // The new name is applied, then ApplyFilter re-sorts and re-filters using
                        // it.
                        nli.Node.setDisplayName(text.Text);
                        ApplyFilter();
                    }
                }
                catch (Exception ex) { bella.bella.logError($"{ex}"); }
            }
        }

        void Delete(NodeListItem nli)
        {
            if (_disposed)
                return;
            if (nli?.Node == null || bella.bella.isNull(nli.Node))
            {
                bella.bella.logWarning("There is currently no selected node to Delete.");
            }
            else
            {
                try
                {
                    // Removal needs a Yes in a warning box whose default button is No. The node's
                    // list item goes away through the observer's NodeRemoved handler.
                    if (MessageBox.Show(this, "This cannot be undone. Do you want to continue?", 
                        "Delete node", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No) == DialogResult.Yes)
                        _scene?.removeNode(nli.Node);
                }
                catch (Exception ex) { bella.bella.logError($"{ex}"); }
            }
        }

        /// <summary>
        /// Shows a node's attributes in the second pane, through UI-thread work posted by
        /// util.RunAsyncOnUIThread2. A null node loads Node.Empty.
        /// </summary>
        void LoadNode(Node node) 
        {
            if (_disposed)
                return;
            debugout("LoadNode(node=" + node?.id() + ")");

            util.RunAsyncOnUIThread2(() =>
            {
                Node selNode = node ?? Node.Empty;
                // Loading the node that is already shown is skipped, so repeated calls from Nav
                // and the list box handler do not rebuild the pane.
                if (selNode == _selectedNode)
                    return;
                _selectedNode = selNode;
                // The attribute editor is created when missing or tied to another document. The
                // old one stops observing first.
                if (_nodePanel == null || _nodePanel.DocSerial != _docSerial)
                {
                    _nodePanel?.UnobserveScene(false);
                    _nodePanel = new NodePanel(_docSerial, false);
                    _nodePanel?.ObserveScene();
                }
                // The node is passed to the editor before its RelatedStack and AttrsPanel are
                // placed in the layout below.
                _nodePanel.LoadNode(_selectedNode, true, false);
                // Builds a new table each time: the editor's related-nodes stack on top, and its
                // attributes in a borderless scrollable area below.
                _outerTable = new UI.TableLayout
                {
                    Spacing = UI.TableSpacing,
                    Rows = {
                    _nodePanel.RelatedStack,
                    new Eto.Forms.Scrollable { 
                        Padding = new Eto.Drawing.Padding(0, 4, 0, 0),
                        Border = BorderType.None, 
                        Content = _nodePanel.AttrsPanel } } };
                // Replacing the attribute pane's content swaps in the new view.
                _attrsPanel.Content = _outerTable;
            });
        }


        //----------------------------------------------------------------------
    }
}
