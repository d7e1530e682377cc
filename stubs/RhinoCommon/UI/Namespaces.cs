// Stand-in for namespaces of the host that the plug-in imports without using a type from them
// (Rhino.UI.Forms, Rhino.UI.Gumball, Rhino.Render.UI, Rhino.Render.RenderNodes): one small public type each, so the
// imports resolve.
namespace Rhino.UI.Forms
{
    /// <summary>Host forms namespace marker: the dialog result of a host form.</summary>
    public enum FormResult { None, Ok, Cancel }
}

namespace Rhino.UI.Gumball
{
    /// <summary>Host gumball namespace marker: the gumball's drag modes.</summary>
    public enum GumballMode { None, Menu, TranslateFree, TranslateX, TranslateY, TranslateZ }
}

namespace Rhino.Render.UI
{
    /// <summary>Host render-UI namespace marker: how a content editor is shown.</summary>
    public enum EditorMode { Docked, Floating }
}

namespace Rhino.Render.RenderNodes
{
    /// <summary>Host render-nodes namespace marker: the kind of a render node.</summary>
    public enum NodeKind { Content, Output }
}
