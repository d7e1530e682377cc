// Stand-in for the host's object attributes (Rhino.DocObjects.ObjectAttributes): id, name, layer, material
// and colour sources, shadows, visibility/lock mode, display-mode overrides and user strings.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;

namespace Rhino.DocObjects
{
  public class ObjectAttributes : Runtime.CommonObject
  {
    Dictionary<string, string> _userStrings = new Dictionary<string, string>();
    Dictionary<Guid, Guid> _displayModeOverrides = new Dictionary<Guid, Guid>();

    public ObjectAttributes() { }

    public Guid ObjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int LayerIndex { get; set; }
    public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
    public int MaterialIndex { get; set; } = -1;
    public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
    public Color ObjectColor { get; set; } = Color.Black;
    public bool CastsShadows { get; set; } = true;
    public bool ReceivesShadows { get; set; } = true;
    public ObjectMode Mode { get; set; } = ObjectMode.Normal;
    public bool Visible { get; set; } = true;

    public ObjectAttributes Duplicate()
    {
      var a = (ObjectAttributes)MemberwiseClone();
      a.CopyState(this);
      return a;
    }
    void CopyState(ObjectAttributes src)
    {
      // MemberwiseClone shared the dictionaries: give the copy its own
      _userStrings = new Dictionary<string, string>(src._userStrings);
      _displayModeOverrides = new Dictionary<Guid, Guid>(src._displayModeOverrides);
      CopyUserDictionaryFrom(src);
    }

    public bool SetUserString(string key, string value)
    {
      if (value == null) _userStrings.Remove(key);
      else _userStrings[key] = value;
      return true;
    }
    public string GetUserString(string key) => _userStrings.TryGetValue(key, out var v) ? v : null;
    public NameValueCollection GetUserStrings()
    {
      var c = new NameValueCollection();
      foreach (var kv in _userStrings) c.Add(kv.Key, kv.Value);
      return c;
    }
    public int UserStringCount => _userStrings.Count;
    public bool DeleteUserString(string key) => _userStrings.Remove(key);

    /// <summary>Display-mode override for one viewport (Guid.Empty = for all viewports).</summary>
    public bool SetDisplayModeOverride(Guid displayModeId, Guid rhinoViewportId) { _displayModeOverrides[rhinoViewportId] = displayModeId; return true; }
    public bool HasDisplayModeOverride(Guid viewportId) =>
      _displayModeOverrides.ContainsKey(viewportId) || _displayModeOverrides.ContainsKey(Guid.Empty);
    public Guid GetDisplayModeOverride(Guid viewportId) =>
      _displayModeOverrides.TryGetValue(viewportId, out var m) ? m :
      _displayModeOverrides.TryGetValue(Guid.Empty, out m) ? m : Guid.Empty;
    public void RemoveDisplayModeOverride(Guid rhinoViewportId) => _displayModeOverrides.Remove(rhinoViewportId);

    /// <summary>The colour the object is drawn with: its own, its layer's or its material's diffuse colour.</summary>
    public Color DrawColor(RhinoDoc document, Guid viewportId) => DrawColor(document);
    public Color DrawColor(RhinoDoc document)
    {
      switch (ColorSource)
      {
        case ObjectColorSource.ColorFromObject: return ObjectColor;
        case ObjectColorSource.ColorFromMaterial:
          if (document != null && MaterialIndex >= 0 && MaterialIndex < document.Materials.Count)
            return document.Materials[MaterialIndex].DiffuseColor;
          break;
      }
      var layer = document?.Layers.FindIndex(LayerIndex);
      return layer?.Color ?? ObjectColor;
    }
  }
}
