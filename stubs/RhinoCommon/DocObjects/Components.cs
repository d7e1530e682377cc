// Stand-in for the host's document components (Rhino.DocObjects): Layer, Material, InstanceDefinition.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.DocObjects
{
  public class Layer : ModelComponent
  {
    public Layer() { Id = Guid.NewGuid(); }
    public RhinoDoc Document { get; internal set; }
    public Guid ParentLayerId { get; set; }
    public Color Color { get; set; } = Color.Black;
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    /// <summary>Index in the document's material table, -1 = default material.</summary>
    public int RenderMaterialIndex { get; set; } = -1;
    public Render.RenderMaterial RenderMaterial =>
      Document != null && RenderMaterialIndex >= 0 && RenderMaterialIndex < Document.Materials.Count
        ? Document.Materials[RenderMaterialIndex].RenderMaterial : null;
    public string FullPath
    {
      get
      {
        var parent = Document?.Layers.FindId(ParentLayerId);
        return parent == null ? Name : parent.FullPath + "::" + Name;
      }
    }

    public static bool operator ==(Layer a, Layer b) =>
      ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.Id == b.Id && a.Index == b.Index);
    public static bool operator !=(Layer a, Layer b) => !(a == b);
    public override bool Equals(object obj) => obj is Layer l && this == l;
    public override int GetHashCode() => Id.GetHashCode();
  }

  public class Material : ModelComponent
  {
    public const double MaxShine = 255.0;
    public Material() { Id = Guid.NewGuid(); }

    /// <summary>A fresh material with the default settings (white diffuse, not in a document).</summary>
    public static Material DefaultMaterial => new Material { Name = "Default" };

    public RhinoDoc Document { get; internal set; }
    /// <summary>Id of the document render material this material stands for.</summary>
    public Guid RenderMaterialInstanceId { get; set; }
    /// <summary>The render material of the document with RenderMaterialInstanceId, or null.</summary>
    public Render.RenderMaterial RenderMaterial =>
      Document?.RenderMaterials.FirstOrDefault(m => m.Id == RenderMaterialInstanceId);
    public Color DiffuseColor { get; set; } = Color.FromArgb(255, 255, 255);
    public Color AmbientColor { get; set; } = Color.Black;
    public Color EmissionColor { get; set; } = Color.Black;
    public Color SpecularColor { get; set; } = Color.White;
    public Color ReflectionColor { get; set; } = Color.White;
    public Color TransparentColor { get; set; } = Color.White;
    public double Shine { get; set; }
    public double Transparency { get; set; }
    public double Reflectivity { get; set; }
    public double IndexOfRefraction { get; set; } = 1.0;
    public double FresnelIndexOfRefraction { get; set; } = 1.56;
    public double ReflectionGlossiness { get; set; }
    public double RefractionGlossiness { get; set; }
    public bool FresnelReflections { get; set; }

    readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
    bool SetTexture(string slot, Texture t) { if (t == null) _textures.Remove(slot); else _textures[slot] = t; return t != null; }
    public bool SetBitmapTexture(string filename) => SetTexture("bitmap", filename == null ? null : new Texture { FileName = filename });
    public bool SetBitmapTexture(Texture texture) => SetTexture("bitmap", texture);
    public bool SetTransparencyTexture(string filename) => SetTexture("transparency", filename == null ? null : new Texture { FileName = filename });
    public bool SetTransparencyTexture(Texture texture) => SetTexture("transparency", texture);
    public bool SetBumpTexture(Texture texture) => SetTexture("bump", texture);
    public bool SetEnvironmentTexture(Texture texture) => SetTexture("environment", texture);
    public Texture GetBitmapTexture() => _textures.TryGetValue("bitmap", out var t) ? t : null;
    public Texture GetTransparencyTexture() => _textures.TryGetValue("transparency", out var t) ? t : null;
    public Texture GetBumpTexture() => _textures.TryGetValue("bump", out var t) ? t : null;
    public Texture GetEnvironmentTexture() => _textures.TryGetValue("environment", out var t) ? t : null;

    internal void CopyFrom(Material o)
    {
      Name = o.Name; DiffuseColor = o.DiffuseColor; AmbientColor = o.AmbientColor; EmissionColor = o.EmissionColor;
      SpecularColor = o.SpecularColor; ReflectionColor = o.ReflectionColor; TransparentColor = o.TransparentColor;
      Shine = o.Shine; Transparency = o.Transparency; Reflectivity = o.Reflectivity; IndexOfRefraction = o.IndexOfRefraction;
      FresnelIndexOfRefraction = o.FresnelIndexOfRefraction; ReflectionGlossiness = o.ReflectionGlossiness;
      RefractionGlossiness = o.RefractionGlossiness; FresnelReflections = o.FresnelReflections;
      _textures.Clear();
      foreach (var kv in o._textures) _textures[kv.Key] = kv.Value;
      RenderMaterialInstanceId = o.RenderMaterialInstanceId;
    }

    /// <summary>Raises MaterialTableEvent for this material's index (when it is in a document).</summary>
    public bool CommitChanges()
    {
      // Edits to this object are already live here, so this only raises the Modified table event
      // for Index. In the host, changes to a document material take effect through this call.
      if (Document == null || Index < 0) return false;
      Document.OnMaterialTable(Index, Tables.MaterialTableEventType.Modified);
      return true;
    }
  }

  public class InstanceDefinition : ModelComponent
  {
    internal readonly List<RhinoObject> Objects = new List<RhinoObject>();
    internal InstanceDefinition(RhinoDoc doc) { Document = doc; Id = Guid.NewGuid(); }
    public RhinoDoc Document { get; }
    public string Description { get; set; } = string.Empty;
    public bool IsDeleted { get; internal set; }
    public int ObjectCount => Objects.Count;
    public RhinoObject Object(int index) => Objects[index];
    public RhinoObject[] GetObjects() => Objects.ToArray();

    /// <summary>Instance objects (in the document or in other definitions) that place this definition.</summary>
    public InstanceObject[] GetReferences(int wheretoLook) =>
      Document.Objects.OfType<InstanceObject>().Concat(Document.InstanceDefinitions.SelectMany(d => d.Objects.OfType<InstanceObject>()))
        .Where(o => o.InstanceDefinition == this).ToArray();

    /// <summary>Definitions whose geometry places this definition.</summary>
    public InstanceDefinition[] GetContainers() =>
      Document.InstanceDefinitions.Where(d => d != this && d.Objects.OfType<InstanceObject>().Any(o => o.InstanceDefinition == this)).ToArray();
  }
}
