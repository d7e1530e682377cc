/*
 * Holds one pass's name, text, key, enabled flag, option index and toggle.
 */
using Rhino.Input.Custom;

namespace bella_rhino {
  public class Pass {
    public string name = string.Empty;
    public string text = string.Empty;
    public string key = string.Empty;
    public bool enabled = false;
    public int index = -1;
    public OptionToggle toggle = null;
  }
}
