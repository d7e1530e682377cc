/*
 * Declares two empty Eto panels, each tagged with a fixed Guid attribute as a stable identity.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Forms;

namespace bella_rhino {
  [Guid("00473F6B-EC05-4A22-A6F7-F8C9FE9A3478")]
  public class RenderPanel : Panel {
    public RenderPanel() {
    }
  }

  [Guid("CBE5860A-6B52-4E06-83B3-6E001F8B78E8")]
  public class RenderTab : Panel {
    public RenderTab() {
    }
  }
}
