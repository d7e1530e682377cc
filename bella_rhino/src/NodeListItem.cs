/*
 * Wraps a bella Node for list display: ToString returns the id or the display name, and "(null)"
 * applies only to the display-name branch. The Image is a 24-pixel icon for that node.
 */
using System;
using Eto.Drawing;
using Rhino.UI;
using bella;

namespace bella_rhino {
    class NodeListItem : IDisposable {

        public string Tooltip { get; set; } = "tooltip";

        public NodeListItem(Node node) {
            Node = node;
        }

        public void Dispose() {
            Node = null;
        }

        public Node Node { get; set; }
        public bool ShowNodeID { get; set; }
        public Eto.Drawing.Image Image { get => Images.GetImageForNode(Node, s_nodeListImageSize); }
        public override string ToString() => (ShowNodeID) ? Node?.id() : Node?.displayName() ?? "(null)";

        const int s_nodeListImageSize = 24;

    }
}
