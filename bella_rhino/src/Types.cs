/*
 * Keeps a static registry that links Bella node type names to RenderContent classes and their type
 * GUIDs, in three dictionaries that Register fills together. The lookups translate in either
 * direction and return Guid.Empty, null or an empty string when nothing matches. The Create
 * overloads make content by GUID or node type, attached to a document when one is given. Further
 * helpers list the content types a bella.Input accepts and build the keys under which an input's
 * content and user strings are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Render;

namespace bella_rhino
{
  public static class Types
  {
    // Types for node types "boxShader" -> BellaBoxShader
    private static Dictionary<string, Type> s_typesByNodeType = new Dictionary<string, Type>();
    // Types for node types, indexed by content types ids
    static Dictionary<Guid, Type> s_typesByContentID = new Dictionary<Guid, Type>();
    // Node types, indexed by content types ids
    static Dictionary<Guid, string> s_nodeTypesByContentID = new Dictionary<Guid, string>();

    static Regex s_stepRegex = new Regex("steps\\[[0-9]+\\]\\.");
    public static void Register(string nodeType, Type renderContentType)
    {
      // Dictionary.Add throws ArgumentException on a repeated node type or a repeated type GUID,
      // so each one can be registered only once.
      Types.s_typesByNodeType.Add(nodeType, renderContentType);
      Types.s_typesByContentID.Add(renderContentType.GUID, renderContentType);
      Types.s_nodeTypesByContentID.Add(renderContentType.GUID, nodeType);
    }
    public static bool Have(string nodeType)
    {
      return Types.s_typesByNodeType.ContainsKey(nodeType);
    }

    public static bool Have(Guid contentTypeID)
    {
      return Types.s_typesByContentID.ContainsKey(contentTypeID);
    }
    public static Guid TypeIDFor(string nodeType)
    {
      Type type;
      // A null node type is looked up as an empty string; an unregistered type yields Guid.Empty.
      return Types.s_typesByNodeType.TryGetValue(nodeType ?? string.Empty, out type) ? type.GUID : Guid.Empty;
    }
    public static Type TypeFor(Guid contentTypeID)
    {
      Type type;
      return Types.s_typesByContentID.TryGetValue(contentTypeID, out type) ? type : null;
    }
    public static string NodeTypeFor(Guid contentTypeID)
    {
      if (contentTypeID == Guid.Empty)
        return string.Empty;
      string nodeType;
      return Types.s_nodeTypesByContentID.TryGetValue(contentTypeID, out nodeType) ? nodeType : string.Empty;
    }

    public static string BellaNodeType(this RenderContent rc)
    {
      // A null content is treated as Guid.Empty, which gives an empty node type.
      return Types.NodeTypeFor(rc?.TypeId ?? Guid.Empty);
    }

    public static bool IsBellaNodeType(this RenderContent rc, string type)
    {
      // The comparison ignores case, and a null type compares as an empty string.
      return string.Compare(rc.BellaNodeType(), type ?? string.Empty, true) == 0;
    }

    // Content handling methods.
    public static RenderContent Create(Guid contentTypeID, RhinoDoc doc)
    {
      // With a document the content is created without showing the content chooser; without one,
      // it is a standalone content made from the type id.
      if (doc != null)
        return RenderContent.Create(contentTypeID, RenderContent.ShowContentChooserFlags.None, doc);
      else
        return RenderContentType.NewContentFromTypeId(contentTypeID);
    }
    public static RenderContent Create(Guid contentTypeID, RenderContent parent, string slot, RhinoDoc doc)
    {
      if (doc != null)
        return RenderContent.Create(contentTypeID, parent, slot, RenderContent.ShowContentChooserFlags.None, doc);
      else
        return RenderContentType.NewContentFromTypeId(contentTypeID);
    }
    public static RenderContent Create(string nodeType, RhinoDoc doc)
    {
      // An unregistered node type is logged and returns null, never calling the GUID overloads.
      if (!Have(nodeType))
      {
        bella.bella.logError("cannot create node type '{0}'.", nodeType);
        return null;
      }
      return Create(Types.s_typesByNodeType[nodeType].GUID, doc);
    }

    public static RenderContent Create(string nodeType, RenderContent parent, string slot, RhinoDoc doc)
    {
      if (!Have(nodeType))
      {
        bella.bella.logError("cannot create node type '{0}'.", nodeType);
        return null;
      }

      return Create(Types.s_typesByNodeType[nodeType].GUID, parent, slot, doc);
    }

    public static List<string> AcceptedNodeTypes(bella.Input input)
    {
      List<string> nodeTypes = new List<string>();
      // Lists the scene's concrete, non-internal definitions that match the input's own accepted
      // types, with no fallback when that list is empty.
      foreach (var node in input.node().scene().defs())
        if (!node.isAbstract() && !node.isInternal())
          if (node.isTypeOf(input.accepted()))
            nodeTypes.Add(node.type());

      return nodeTypes;
    }
    public static List<Guid> AcceptedContentTypeIDsFor(bella.Input input)
    {
      List<Guid> renderContentTypeIds = new List<Guid>();

      var accepted = input.accepted().dup();

      // When the input declares no accepted types, a default is picked first by input name and
      // then by attribute type. The numeric, vector, matrix and colour types accept "texture" and
      // "maths".
      if (accepted.Count == 0)
      {
        if (input.name() == "uvCoord")
        {
          accepted.Add("texform");
        }
        else if (input.name() == "normal")
        {
          accepted.Add("normalTexture");
        }
        else if (input.name() == "displacement")
        {
          accepted.Add("displacementMap");
        }
        else if (input.name() == "grass")
        {
          accepted.Add("grass");
        }
        else
        {
          switch (input.type())
          {
            case bella.AttrType.Int:
            case bella.AttrType.Real:
            case bella.AttrType.Vec2:
            case bella.AttrType.Vec3:
            case bella.AttrType.Vec4:
            case bella.AttrType.Mat4:
            case bella.AttrType.Rgba:
              accepted.Add("texture");
              accepted.Add("maths");
              break;
            case bella.AttrType.String:
              accepted.Add("string");
              break;
            case bella.AttrType.Node:
              accepted.Add("node");
              break;
            case bella.AttrType.Unknown:
              break;
          }
        }
      }
      foreach (var node in input.node().scene().defs())
        if (!node.isAbstract() && !node.isInternal())
          if (accepted.Count == 0 || node.isTypeOf(accepted))
            renderContentTypeIds.Add(Types.TypeIDFor(node.type()));

      // Node types without a registered class map to Guid.Empty and are dropped here. Duplicates
      // are removed, and the order of the scene definitions is kept.
      List<Guid> list = renderContentTypeIds
        .Distinct()
        .Where(x => x != Guid.Empty)
        .ToList();

      return list;
    }
    public static List<Guid> AllBellaTypeIDs()
    {
      return Types.s_nodeTypesByContentID.Keys.ToList<Guid>();
    }

    public static Guid PreferredContentTypeIDFor(bella.Input input)
    {
      List<Guid> idList = Types.AcceptedContentTypeIDsFor(input);
      // The preferred type is the first accepted one in scene-definition order, or Guid.Empty when
      // there is none.
      return idList.Count > 0 ? idList[0] : Guid.Empty;
    }
    public static string ContentKey(string key)
    {
      // Gets key used to keep content in RhinoContent
      return key;
    }

    public static string ContentKey(this bella.Input input)
    {
      // Gets key used to keep content in RhinoContent
      string path = input.path();
      // Drops the segment before the first dot and then removes every "steps[N]." part. For
      // example, "node.steps[2].color" becomes "steps[2].color" and then "color". A path with no
      // dot is returned unchanged.
      int i = path.IndexOf('.');
      if (i == -1)
        return path;

      return s_stepRegex.Replace(path.Substring(i + 1), "");
    }

    public static string UserStringKey(this bella.Input input)
    {
      // For node type "box" and content key "topFace" this gives "bella.box.topFace".
      return "bella." + input.node().type() + "." + Types.ContentKey(input);
    }

  } // class Types
} // namespace bella_rhino
