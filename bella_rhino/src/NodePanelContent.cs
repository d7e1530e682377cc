/*
 * Tree items that describe a node's dependencies, built recursively from its inputs. Each
 * constructor scans the node's inputs, follows inputs that point to or are connected from another
 * node, and descends into unconnected arrays and objects. It then creates one child item per
 * dependency, which repeats the scan for its own node. NodeTreeGridItem carries the input that
 * links a child to its parent, along with two text columns for the grid popup. NodeTreeItem
 * carries only the node, plus an image, a key and editable text.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using bella_rhino;

namespace bella_rhino
{
  partial class NodePanel
  {
    /// <summary>
    /// Used to visualize the dependencies of a node in a tree format
    /// </summary>
    internal class NodeTreeGridItem : ITreeGridItem
    {
      bool _expanded = true;
      bool _expandable = true;
      ITreeGridItem _parent = null;
      bella.Input _input;
      bella.Node _node;

      List<NodeTreeGridItem> _deps = new List<NodeTreeGridItem>();
      string _text0;
      string _text1;

      /// <summary>
      /// Pass an empty input for the root; children receive the input on the parent that leads to
      /// them.
      /// </summary>
      public NodeTreeGridItem(ITreeGridItem parent, bella.Input input, bella.Node node)
      {
        _parent = parent;
        _input = input;
        _node = node;
        // Column one shows the linking input's label, prefixed with the parent's label for array
        // elements; the root shows the node's display name.
        _text0 = (bool)input ? (input.isArrayElement() ? input.parent().label()+input.label() : input.label()) : node.displayName();
        // Column two shows the target's display name, with " : " and the output label appended
        // when the link is an output connection; the root leaves it blank.
        _text1 = (bool)input ? (input.isNode() ?node.displayName() : node.displayName()+" : "+input.output().label()) : "";
        var input2node = new List<System.Tuple<bella.Input, bella.Node>>();
        void addInput(bella.Input i)
        {
          // A disabled-output meta input counts when it has a target, and it is recorded under the
          // input it disables; its arrays and objects are not searched further.
          if (i.isDisabledOutputMeta())
          {
            if(i.isNode() && (bool)i.asNode() || i.connected())
            {
              var inp = i.disabledInput();
              input2node.Add(new System.Tuple<bella.Input, bella.Node>(inp, i.isNode() ? i.asNode() : i.output().node()));
            }
          }
          else
          {
            if (i.isNode() && (bool)i.asNode() || i.connected())
            {
              input2node.Add(new System.Tuple<bella.Input, bella.Node>(i, i.isNode() ? i.asNode() : i.output().node()));
            }
            else if (i.isArray() || i.isObject())
              foreach (var ii in i.inputs())
                addInput(ii);
          }
        }
        foreach (var i in node.inputs())
          addInput(i);
        foreach (var kvp in input2node)
          _deps.Add(new NodeTreeGridItem(this, kvp.Item1, kvp.Item2));
        // Only items with at least one dependency report themselves as expandable.
        _expandable = _deps.Count > 0;
      }
      public bool Expanded { get => _expanded; set => _expanded = value; }
      public bool Expandable { get => _expandable; set => _expandable = value; }
      public ITreeGridItem Parent { get => _parent; set => _parent = value; }
      public bella.Node Node => _node;
      public bella.Input Input => _input;
      public string Text0 => _text0;
      public string Text1 => _text1;
      public List<NodeTreeGridItem> Deps => _deps;
      public int Count => _deps.Count;
      public ITreeGridItem this[int index] => _deps[index];
    }

    /// <summary>
    /// Used to visualize the dependencies of a node in a tree format
    /// </summary>
    internal class NodeTreeItem : ITreeItem, IImageListItem
    {
      bool _expanded = true;
      bool _expandable = true;
      ITreeItem _parent = null;
      bella.Node _node;
      List<NodeTreeItem> _deps = new List<NodeTreeItem>();
      Image _image = null;

      /// <summary>
      /// Collects dependencies the same way as NodeTreeGridItem but without any meta-input
      /// handling, then builds one child per dependency.
      /// </summary>
      public NodeTreeItem(ITreeItem parent, bella.Node node)
      {
        _parent = parent;
        _node = node;
        var deps_ = new List<bella.Node>();
        void addInput(bella.Input i)
        {
          if (i.isNode() && (bool)i.asNode() || i.connected())
            deps_.Add(i.isNode() ? i.asNode() : i.output().node());
          else if (i.isArray() || i.isObject())
            foreach (var ii in i.inputs())
              addInput(ii);
        }
        foreach (var i in node.inputs())
          addInput(i);
        foreach (var dep in deps_)
          _deps.Add(new NodeTreeItem(this, dep));
        _expandable = _deps.Count > 0;
        // The image is loaded once, at menu-item size, when the item is built.
        _image = Images.GetImageForNode(node, s_menuItemImageSize);
      }
      public bool Expanded { get => _expanded; set => _expanded = value; }
      public bool Expandable { get => _expandable; set => _expandable = value; }
      public ITreeItem Parent { get => _parent; set => _parent = value; }
      public bella.Node Node => _node;
      public List<NodeTreeItem> Deps => _deps;
      public int Count => _deps.Count;
      public ITreeItem this[int index] => _deps[index];
      public Image Image => _image;
      public string Key => _node.id();
      /// <summary>
      /// Setting the text renames the node's display name in the scene.
      /// </summary>
      public string Text { get => _node.displayName(); set => _node.setDisplayName(value);}
    }
  }
}
