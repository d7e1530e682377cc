// Stand-in for the host's render commands that plug-ins script (-_RenderAssignMaterialToObjects,
// -_RenderAssignMaterialToLayer): a render material of the document, named by its instance id, is
// assigned to the selected objects (_Pause = the selection stands) or to a layer named in the macro.
using System;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Rhino.Render
{
  abstract class RenderAssignCommand : Command
  {
    /// <summary>The document material (added if needed) that refers to the render material named by the next id in the macro; -1 if none.</summary>
    protected static int MaterialIndex(RhinoDoc doc)
    {
      RenderMaterial material = null;
      while (material == null && MacroInput.Current.TryNext(out var token))
        if (Guid.TryParse(token, out var id)) material = doc.RenderMaterials.FirstOrDefault(m => m.Id == id);
      if (material == null) return -1;
      int index = doc.Materials.ToList().FindIndex(m => m.RenderMaterialInstanceId == material.Id);
      return index >= 0 ? index : doc.Materials.Add(new Material { Name = material.Name, RenderMaterialInstanceId = material.Id });
    }
  }

  sealed class RenderAssignMaterialToObjectsCommand : RenderAssignCommand
  {
    public override string EnglishName => "RenderAssignMaterialToObjects";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      int index = MaterialIndex(doc);
      if (index < 0) return Result.Cancel;
      foreach (var obj in doc.Objects.GetSelectedObjects(false, false).ToList())
      {
        var attributes = obj.Attributes.Duplicate();
        attributes.MaterialIndex = index;
        attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        doc.Objects.ModifyAttributes(obj, attributes, true);
      }
      return Result.Success;
    }
  }

  sealed class RenderAssignMaterialToLayerCommand : RenderAssignCommand
  {
    public override string EnglishName => "RenderAssignMaterialToLayer";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      int index = MaterialIndex(doc);
      var layer = MacroInput.Current.TryNext(out var name) ? doc.Layers.FindName(name) : null;
      if (index < 0 || layer == null) return Result.Cancel;
      layer.RenderMaterialIndex = index;
      doc.Layers.Modify(layer, layer.Index, true);
      return Result.Success;
    }
  }
}
