/*
 * Links bella nodes to Rhino render content in both directions. ParseNode walks a node's layout
 * tree, or its flat input list when there is no layout. AddLayout and AddInput recurse to
 * AddControl, which adds a field with the input's default to the RenderContent and asks the
 * IContentUI for a control. When ui is null, only fields are added. CopyToNode goes the other way:
 * it records UV channels on xform, then CopyToInput writes each field's value into its input and
 * turns child content (bella textures, Rhino textures, materials) into linked nodes. Field keys
 * come from Types.ContentKey, and object array sizes come from "<name>.count" fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;


using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;

namespace bella_rhino
{
  ///<summary>The one and only Builder.</summary>
  internal static class Builder
  {
    /// <summary>
    /// Attributed blocks and arrays are filled with appendElement until they hold this many
    /// elements.
    /// </summary>
    public const ulong BELLA_MAX_BLEND_ELEMENTS = 5; // see inputControlAppendElement in dist/resources/Dynamic.ui

    #region UI

    /// <summary>
    /// A first pass counts what will be shown: headers, empty inputs and array or object inputs
    /// count toward numHeaders, and other inputs count as popups. Both passes skip separators,
    /// excluded names and the "name" input, so the counts match the entries the second pass adds.
    /// For example, one header and two plain inputs give numHeaders 1 and numPopups 2, so the node
    /// label header is added and top-level blocks get headers.
    /// </summary>
    public static void ParseNode(bella.Node node, List<string> excludes, RenderContent rc, IContentUI ui) {
      if (node.layout().layoutCount() > 0) {
        int numHeaders = 0;
        int numPopups = 0;

        for (ulong i = 0; i < node.layout().layoutCount(); i++) {
          var layout = node.layout().layout(i);
          if (layout.isSeparator() || excludes.Contains(layout.name())) continue;
          // Header entries get Input.Empty, which converts to false in the test below and so
          // counts as a header.
          var input = layout.isHeader() ? bella.Input.Empty : node.input(layout.name());
          if (input.name() == "name") continue;
          if (!input || input.isArray() || input.isObject()) numHeaders++;
          else numPopups++;
        }

        if (numPopups > 0) Header(ui, node.label(), true);

        for (ulong i = 0; i < node.layout().layoutCount(); i++) {
          var layout = node.layout().layout(i);
          if (layout.isSeparator() || excludes.Contains(layout.name())) continue;
          var input = layout.isHeader() ? bella.Input.Empty : node.input(layout.name());
          if (input.name() == "name") continue;
          AddLayout(rc, excludes, node, input, layout, ui, 0, numHeaders > 0);
        }

      } else {
        // Without a layout, every input that is not excluded is added expanded, in the node's
        // input order.
        foreach (var input in node.inputs()) if (!excludes.Contains(input.name())) AddInput(rc, excludes, true, input, ui);
      }
    }

    /// <summary>
    /// ui may be null; headers, separators and controls are then skipped while fields are still
    /// registered.
    /// </summary>
    private static void Header(IContentUI ui, string text, bool expanded, Action onDelete = null) {
      ui?.AddHeader(text, expanded, onDelete);
    }

    private static void AddControl(RenderContent rc, List<string> excludes, bella.Input input, IContentUI ui) {
      // Inputs whose names start with an underscore get neither a field nor a control.
      if (input?.name()?.StartsWith("_") == true) return;

      if (rc != null) {
        string key = Types.ContentKey(input);
        // Fields are added only when missing, so values already stored on the content are kept.
        // Int and UInt are both stored as int fields, and Node, Array, Object and Unknown inputs
        // get no field.
        if (rc.Fields.ContainsField(key) == false) {
          switch (input.type()) {
            case bella.AttrType.Unknown:
              break;
            case bella.AttrType.Bool:
              rc.Fields.Add(key, input.defaultVal(false), input.label());
              break;
            case bella.AttrType.Int:
              rc.Fields.Add(key, (int)input.defaultVal(0L), input.label());
              break;
            case bella.AttrType.UInt:
              rc.Fields.Add(key, (int)input.defaultVal(0uL), input.label());
              break;
            case bella.AttrType.Real:
              rc.Fields.Add(key, input.defaultVal(0.0), input.label());
              break;
            case bella.AttrType.Vec2:
              rc.Fields.Add(key, input.defaultVal(bella.Vec2.Zero).ToVector2d(), input.label());
              break;
            case bella.AttrType.Pos2:
              rc.Fields.Add(key, input.defaultVal(bella.Pos2.Zero).ToPoint2d(), input.label());
              break;
            case bella.AttrType.Vec3:
              rc.Fields.Add(key, input.defaultVal(bella.Vec3.Zero).ToVector3d(), input.label());
              break;
            case bella.AttrType.Pos3:
              rc.Fields.Add(key, input.defaultVal(bella.Pos3.Zero).ToPoint3d(), input.label());
              break;
            case bella.AttrType.Vec4:
            case bella.AttrType.Quat:
              rc.Fields.Add(key, input.defaultVal(bella.Vec4.Zero).ToPoint4d(), input.label());
              break;
            case bella.AttrType.Rgba:
              // Default colours are stored in sRGB; CopyToInput converts them back with
              // SrgbToLinear.
              rc.Fields.Add(key, input.defaultVal(bella.Rgba.Black).ToColor4f().LinearToSrgb(), input.label());
              break;
            case bella.AttrType.Mat3:
              rc.Fields.Add(key, input.defaultVal(bella.Mat3.Identity).ToTransform(), input.label());
              break;
            case bella.AttrType.Mat4:
              rc.Fields.Add(key, input.defaultVal(bella.Mat3.Identity).ToTransform(), input.label());
              break;
            case bella.AttrType.Node:
              break;
            case bella.AttrType.String:
              rc.Fields.Add(key, input.defaultVal(string.Empty), input.label());
              break;
            case bella.AttrType.Array:
              break;
            case bella.AttrType.Object:
              break;
            default:
              break;
          }

          // The output-disabled flag lives under key plus ContentUI.OutputDisabledKeyMod, defaults
          // to false and is created only together with a missing value field.
          if (input.SupportsOutputDisable() && !rc.Fields.ContainsField(key + ContentUI.OutputDisabledKeyMod))
            rc.Fields.Add(key + ContentUI.OutputDisabledKeyMod, false);
        }
      }

      // The control is requested even when the field already existed or rc is null.
      ui?.AddInputUI(input);
    }

    private static void AddSeparator(IContentUI ui) {
      ui?.AddSeparator();
    }

    /// <summary>
    /// Objects get a header unless their arrayType is Node, and then recurse over their children.
    /// Arrays recurse only when they have elements. All other types go to AddControl.
    /// </summary>
    private static void AddInput(RenderContent rc, List<string> excludes, bool expand, bella.Input input, IContentUI ui) {
      switch (input.type()) {
        case bella.AttrType.Object:
          if (!(input.arrayType() == bella.AttrType.Node))
            Header(ui, input.name(), expand);
          for (ulong i = 0; i < input.inputCount(); i++) AddInput(rc, excludes, expand, input.input(i), ui);

          AddInput(rc, excludes, expand, bella.Input.Empty, ui);
          break;
        case bella.AttrType.Array:
          if (input.inputCount() == 0) return;
          // An empty array returns above with no header; the header joins the parent node's name
          // and the array's name.
          Header(ui, $"{input.parent().name()} {input.name()}", expand);
          for (ulong i = 0; i < input.inputCount(); i++) AddInput(rc, excludes, expand, input.input(i), ui);
          break;
        default:
          AddControl(rc, excludes, input, ui);
          break;
      }
    }


    /// <summary>
    /// Recursive walk of one layout entry, where level is the depth. An excluded input or layout
    /// name drops the whole subtree.
    /// </summary>
    private static void AddLayout(RenderContent rc, List<string> excludes, bella.Node node, bella.Input input, bella.Layout layout, IContentUI ui, int level, bool needTopLevelHeaders) {
      if (excludes.Contains(input.name()) || excludes.Contains(layout.name())) return;

      switch (layout.type()) {
        case bella.LayoutType.invalid:
        case bella.LayoutType.attribute:
          bella.bella.logError("invalid layout type.");
          break;
        case bella.LayoutType.block:
          // Nested blocks always get a header; top-level ones only when ParseNode counted header
          // entries.
          if (level > 0 | needTopLevelHeaders)
            Header(ui, layout.label(), layout.expand());
          for (ulong i = 0; i < layout.layoutCount(); i++) {
            var l = layout.layout(i);

            if (l.isSeparator()) {
              AddSeparator(ui);
              continue;
            }

            // Block children are resolved by path from the node, not relative to input.
            var inp = node.parseInputPath(l.path());
            AddLayout(rc, excludes, node, inp, l, ui, level + 1, needTopLevelHeaders);
          }

          // Take a chance to insert viewportShader which has no separate place in Bella MDL layout.

          if (layout.name() == "Common" && node.hasInput("viewportShader"))
            AddInput(rc, excludes, true, node.input("viewportShader"), ui);

          break;
        case bella.LayoutType.attributedBlock:
          switch (input.type()) {
            case bella.AttrType.Object:
              // Records an element count of 1 under "<name>.count" when absent; CopyToInput later
              // reads this to size the array.
              string key = input.name() + ".count";
              if (rc != null && !rc.Fields.ContainsField(key)) rc.Fields.Add(key, 1);
              while (input.inputCount() < BELLA_MAX_BLEND_ELEMENTS) input.appendElement();
              // The header is skipped for objects whose arrayType is Node. Each element is laid
              // out with this same layout entry, so the element's own type picks the branch.
              if (!(input.arrayType() == bella.AttrType.Node))
                Header(ui, input.label(), layout.expand());
              for (ulong i = 0; i < input.inputCount(); i++)
                AddLayout(rc, excludes, node, input.input(i), layout, ui, level + 1, needTopLevelHeaders);
              break;
            case bella.AttrType.Array:
              Header(ui, $"{input.parent().label()} {input.label()}", layout.expand());
              for (ulong i = 0; i < input.inputCount(); i++)
                AddLayout(rc, excludes, node, input.input(i), layout, ui, level + 1, needTopLevelHeaders);
              break;
            default:
              // For inputPath nodes, dir, file and ext are handled together. When ext is reached,
              // dir and file get fields but no control (null ui), and ext gets the control.
              // Reaching dir or file alone adds nothing, so their fields exist only through ext.
              if (input.node().isTypeOf(new bella.StringVector() { "inputPath" })) {
                if (input.name() == "ext") {
                  AddControl(rc, excludes, input.node()["dir"], null);
                  AddControl(rc, excludes, input.node()["file"], null);
                  AddControl(rc, excludes, input.node()["ext"], ui);
                } else if (input.name() == "dir" || input.name() == "file") {

                } else {
                  AddControl(rc, excludes, input, ui);
                }
              } else
                AddControl(rc, excludes, input, ui);
              break;
          }

          break;
        case bella.LayoutType.columns:
          Header(ui, layout.label(), layout.expand());
          for (ulong i = 0; i < layout.layoutCount(); i++) {
            var l = layout.layout(i);

            if (l.isSeparator()) {
              AddSeparator(ui);
              continue;
            }

            // Unlike blocks, column children are resolved by name inside input.
            var inp = input.input(l.name());
            AddLayout(rc, excludes, node, inp, l, ui, level + 1, needTopLevelHeaders);
          }
          break;
        case bella.LayoutType.attributedArray:
          {
            // Uses the same "<name>.count" field and padding as attributed blocks. An array with 2
            // elements grows to 5, and each element gets a header of the layout label plus the
            // element label, followed by every layout child resolved inside that element.
            string key = input.name() + ".count";
            if (rc != null && !rc.Fields.ContainsField(key)) rc.Fields.Add(key, 1);

            while (input.inputCount() < BELLA_MAX_BLEND_ELEMENTS) input.appendElement();

            for (ulong i = 0; i < input.inputCount(); i++) {
              ulong axisIndex = i;
              bella.Input axis = input.input(axisIndex);
              Header(ui, layout.label() + axis.label(), layout.expand());
              for (ulong j = 0; j < layout.layoutCount(); j++) {
                var l = layout.layout(j);
                if (l.isSeparator()) {
                  AddSeparator(ui);
                  continue;
                }

                var inp = axis.input(l.name());
                AddLayout(rc, excludes, node, inp, l, ui, level + 1, needTopLevelHeaders);
              }
            }

            // The add-element button is keyed by the count field and is skipped when only fields
            // are being registered.
            if (ui == null) break;
            ui.AddNewElemButton(key);
          }
          break;
        case bella.LayoutType.separator:
          AddSeparator(ui);
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Lookup order is an existing node with that name, then restoreNode, then a new node. An
    /// existing node is returned without checking its type. An empty name falls back to the type,
    /// and an empty display name falls back to the name.
    /// </summary>
    public static bella.Node CreateNode(bella.Scene scene, string nodeType, string name, string displayName = "") {
      if (string.IsNullOrWhiteSpace(name)) name = nodeType;
      if (string.IsNullOrWhiteSpace(displayName)) displayName = name;

      var node = scene.findNode(name);
      if (!node) node = scene.restoreNode(name);
      if (!node) node = scene.createNode(nodeType, name, displayName);

      return node;
    }

    /// <summary>
    /// Null content gives Node.Empty. The display name is rc.Name, else the "name" field, else the
    /// node type; the node name comes from util.NameFromContent.
    /// </summary>
    public static bella.Node CreateNode(bella.Scene scene, string nodeType, RenderContent rc) {
      if (rc == null) return bella.Node.Empty;

      var name = util.NameFromContent(rc);

      string dispName = rc.Name;
      if (string.IsNullOrWhiteSpace(dispName))
        if (!rc.Fields.TryGetValue("name", out dispName))
          dispName = nodeType;

      return CreateNode(scene, nodeType, name, dispName);
    }
    #endregion

    #region ChangeContext

    /// <summary>
    /// Depth-first along the first texture child at each level. For A→B→C it returns C. Non-texture
    /// children are skipped, and content with no texture children gives null.
    /// </summary>
    public static RenderContent NextTexture(RenderContent rt) {
      if (rt == null) return null;
      for (var child = rt.FirstChild; child != null; child = child.NextSibling) {
        if (child is RenderTexture || child is BellaTexture) {
          var rc = NextTexture(child);
          if (rc != null) return rc;
          return child;
        }
      }
      return null;
    }

    private static void CopyToInput(RenderContent rc, bella.Input input, bella.Node xform, RhinoDoc doc = null) {
      // The scene handle is disposed when the method returns; nodes created below are made in this
      // scene.
      using (var scene = input.node().scene()) {
        string key = Types.ContentKey(input);
        // Object inputs named "preview" are left untouched.
        if (input.name() == "preview" && input.isObject()) return;

        // When the content has neither a field nor a child for this key, object arrays are rebuilt
        // from "<name>.count" (default 1), and object or array children are copied recursively. A
        // count of 3 clears the input and appends 3 elements.
        if (rc.Fields.ContainsField(key) == false && rc.FindChild(key) == null) {
          if (input.isObjectArray()) {
            int numItems = 1;
            int num;
            if (rc?.Fields.TryGetValue(input.name() + ".count", out num) == true) numItems = num;

            input.clearInputs();
            while (input.inputCount() < (ulong)numItems) input.appendElement();
          }

          if (input.isObject() || input.isArray()) {
            for (uint i = 0; i < input.inputCount(); i++) CopyToInput(rc, input.input(i), xform, doc);
          }
        }

        if (rc.Fields.ContainsField(key)) {
          // Each case reads the field with the type AddControl stored it as; UInt comes back as
          // int and is cast.
          switch (input.type()) {
            case bella.AttrType.Unknown:
              break;
            case bella.AttrType.Bool:
              bool b;
              if (rc.Fields.TryGetValue(key, out b))
                input.setBool(b);
              break;
            case bella.AttrType.Int:
              int i;
              if (rc.Fields.TryGetValue(key, out i))
                input.setInt(i);
              break;
            case bella.AttrType.UInt:
              int ui;
              if (rc.Fields.TryGetValue(key, out ui))
                input.setUInt((uint)ui);
              break;
            case bella.AttrType.Real:
              double d;
              if (rc.Fields.TryGetValue(key, out d))
                input.setReal(d);
              break;
            case bella.AttrType.Vec2:
              Vector2d vec2;
              if (rc.Fields.TryGetValue(key, out vec2))
                input.setVec2(vec2.ToVec2());
              break;
            case bella.AttrType.Pos2:
              Point2d pt2;
              if (rc.Fields.TryGetValue(key, out pt2))
                input.setPos2(pt2.ToPos2());
              break;
            case bella.AttrType.Vec3:
              Vector3d vec3;
              if (rc.Fields.TryGetValue(key, out vec3))
                input.setVec3(vec3.ToVec3());
              break;
            case bella.AttrType.Pos3:
              Point3d pt3;
              if (rc.Fields.TryGetValue(key, out pt3))
                input.setPos3(pt3.ToPos3());
              break;
            case bella.AttrType.Vec4:
              Point4d pt4;
              if (rc.Fields.TryGetValue(key, out pt4))
                input.setVec4(pt4.ToVec4());
              break;
            case bella.AttrType.Quat:
              Point4d quat;
              if (rc.Fields.TryGetValue(key, out quat))
                input.setQuat(quat.ToQuat());
              break;
            case bella.AttrType.Rgba:
              // some nodeDices already use linear border colors - so no gamma there
              var gamma = input.name() != "borderColor";
              Color4f col;
              // Stored colours are sRGB and are converted to linear before being set.
              if (rc.Fields.TryGetValue(key, out col)) {
                var lin = col.ToRgba().SrgbToLinear();
                input.setRgba(lin);
              }
              break;
            case bella.AttrType.Mat3:
              Transform mat3;
              if (rc.Fields.TryGetValue(key, out mat3))
                input.setMat3(mat3.ToMat3());
              break;
            case bella.AttrType.Mat4:
              Transform mat4;
              if (rc.Fields.TryGetValue(key, out mat4))
                input.setMat4(mat4.ToMat4());
              break;
            case bella.AttrType.Node:
              break;
            case bella.AttrType.String:
              // For inputPath nodes the whole path is set once, when ext is reached, and only if
              // the dir, file and ext fields all exist. A path resolved by util.ResolvePath
              // against doc is preferred; otherwise the three parts are passed separately.
              if (input.node().isTypeOf(new bella.StringVector() { "inputPath" })) {
                if (input.name() == "ext") {
                  string dir, file, ext;
                  if (rc.Fields.TryGetValue(Types.ContentKey("dir"), out dir) &&
                    rc.Fields.TryGetValue(Types.ContentKey("file"), out file) &&
                    rc.Fields.TryGetValue(Types.ContentKey("ext"), out ext)) {
                    string path = util.ResolvePath(dir, file, ext, doc);
                    if (!string.IsNullOrEmpty(path)) {
                      input.node().setPath(path);
                    } else {
                      input.node().setPath(dir, file, ext);
                    }
                  }
                } else if (input.name() == "dir" || input.name() == "file") {

                } else {
                  string value;
                  if (rc.Fields.TryGetValue(key, out value))
                    input.setString(value);
                }
              } else {
                string value;
                if (rc.Fields.TryGetValue(key, out value))
                  input.setString(value);
              }
              break;
            case bella.AttrType.Array:
              break;
            case bella.AttrType.Object:
              break;
            default:
              break;
          }
        }

        // Existing connections and node links are cleared first, so copying again replaces the
        // links instead of adding to them.
        input.disconnect();
        if (input.isNode()) input.setNode(bella.Node.Empty);

        // A child content under the same key becomes a node. Bella textures copy themselves, Rhino
        // textures become a fileTexture of their simulated bitmap plus a texform, and materials
        // are copied and then linked directly or through a matching output.
        var tex = rc.FindChild(key);
        if (tex != null) {
          BellaTexture bellaTex = null;
          RenderTexture rendTex = null;
          SimulatedTexture simTex = null;
          bella.Node texNode = bella.Node.Empty;
          bella.Node matNode = bella.Node.Empty;

          if (BellaTexture.IsBellaTexture(tex, doc)) {
            rendTex = null;
            bellaTex = BellaTexture.FindBellaTexture(tex, doc);
            texNode = CreateNode(scene, bellaTex.NodeType, tex);
            bellaTex.CopyToNode(texNode, xform, doc);
          } else if (BellaTexture.IsRenderTexture(tex, doc)) {
            rendTex = BellaTexture.FindRenderTexture(tex, true, doc);
            simTex = rendTex?.SimulatedTexture(RenderTexture.TextureGeneration.Allow, -1, null);

            if (simTex != null) {
              texNode = CreateNode(scene, "fileTexture", tex);
              // The texform node is named "tf_" plus the texture node's name, and is found,
              // restored or created in the same order as CreateNode uses.
              string xformName = "tf_" + texNode.name();
              var texformNode = scene.findNode(xformName);
              if (texformNode.isNull()) texformNode = scene.restoreNode(xformName);
              if (texformNode.isNull()) texformNode = scene.createNode("texform", xformName);

              texNode.setPath(simTex.Filename);
              texNode["interpolation"] = "bicubic";
              ChangeQueue.TranslateTexture(texNode, texformNode, rendTex, util.DocScale(doc));

              // UV channels above 1 add an entry to xform's channels array. The first element is
              // reused while its texture is empty; otherwise an element is appended. Channel 3
              // gives "uv3", and values are clamped to 0..16.
              int uvChannel = rendTex.GetMappingChannel();
              if (uvChannel > 1 && xform.hasInput("channels")) {
                // in case already there are channels on the node
                var channel = xform["channels"][0]["texture"].asNode().isNull() ? xform["channels"][0] : xform["channels"].appendElement();
                channel["channel"] = string.Format("uv{0}", uvChannel.Clamp(0, 16));
                channel["texture"] = texNode;
              }
            } else {
              bella.bella.logError("SimulatedTexture failed for '{0}'.", rendTex.Name);
            }
          } else if (BellaMaterial.IsBellaMaterialRelated(tex, doc)) {
            var mat = BellaMaterial.FindBellaMaterialRelated(tex, doc);
            // The material node is linked only when the material is found and the created node is
            // not empty.
            if (mat != null && (bool)(matNode = CreateNode(scene, mat.NodeType, tex))) {
              mat.CopyToNode(matNode, xform, doc);
              input.setNode(matNode);
            }
          } else if (BellaMaterial.IsRenderMaterial(tex, doc)) {
            var mat = BellaMaterial.FindBellaMaterial(tex, doc);
            if (mat != null && (bool)(matNode = CreateNode(scene, mat.NodeType, tex))) {
              mat.CopyToNode(matNode, xform, doc);

              // Node inputs take the material node directly. Other inputs try outPath on pbr
              // nodes, then an output of the same type, then any output bella.canConvert allows,
              // and an error is logged when none fits.
              if (input.isNode()) {
                input.setNode(matNode); // direct connection
              } else {
                // try to connect some possible outputs
                bool connected = false;

                // PBR
                if (input.node().isTypeOf("pbr")) {
                  if (matNode.hasOutput("outPath")) {
                    input.connect(matNode.output("outPath"));
                    connected = true;
                  }
                }

                if (!connected) {
                  // try with the same types first
                  foreach (var outp in matNode.outputs()) if (outp.type() == input.type()) {
                      input.connect(outp);
                      connected = true;
                      break;
                    }

                  // any other type that can be implicitly converted
                  if (!connected) {
                    foreach (var outp in matNode.outputs()) if (bella.bella.canConvert(outp.type(), input.type())) {
                        input.connect(outp);
                        connected = true;
                        break;
                      }
                  }
                }

                if (!connected) {
                  bella.bella.logError("don't know how to connnect node {0} to input {1}", matNode.name(), input.path());
                }
              }
            }
          }

          // Node inputs take the texture node itself when they accept its type; value inputs are
          // connected through a named output below.
          if (input.isNode() && !texNode.isNull()) {
            if (input.accepts(texNode)) {
              input.setNode(texNode);
            } else {
              bella.bella.logError("input '{0}' does not accept nodes of type '{1}'.", input.path(), texNode.type());
            }
          } else if (!texNode.isNull()) {
            // A non-bella texture on a "normal" input that is not a normalTexture is wrapped in a
            // bumpMap with strength 0.15. input is then retargeted to the bump node's "map", so
            // the output search below connects the texture there.
            if (bellaTex == null && input.name() == "normal" && !texNode.isTypeOf("normalTexture")) {
              var bumpNode = scene.createNode("bumpMap", texNode.name() + "_bmp");
              bumpNode["strength"] = 0.15;
              input.connect(bumpNode.output("outNormal"));
              input = bumpNode["map"];
              if (texNode.isTypeOf("fileTexture")) texNode["interpolation"] = "bicubic";
            }

            // Candidate outputs are listed in priority order, and only the first one texNode has
            // is connected. A Vec3 input on a node with outColor but no outNormal or outVector
            // connects outColor. If no candidate exists, the input stays unconnected.
            List<string> outNames = new List<string>();
            switch (input.type()) {
              case bella.AttrType.Int:
              case bella.AttrType.UInt:
              case bella.AttrType.Real:
                // best match numerical outputs first
                bool hasAverage = texNode.hasOutput("outAverage");
                bool hasAlpha = texNode.hasOutput("outAlpha") && texNode.hasInput("strictAlpha");
                if (input.name() == "opacity" && (hasAverage | hasAlpha)) {
                  // for opacities we only want the average/alpha value
                  // if alpha is supported by the node, use it, otherwise use the average value
                  if (hasAlpha) outNames = new List<string>() { "outAlpha" };
                  else outNames = new List<string>() { "outAverage" };
                } else {
                  // default numeric outputs
                  outNames = new List<string>() { "outThickness", "outValue", "outAverage", "outScalar", "outPercent" };
                }
                break;
              case bella.AttrType.Vec2:
              case bella.AttrType.Pos2:
                outNames = new List<string>() { "outUV", "outVec2", "outVec3", "outVec4", "outScalar" };
                break;
              case bella.AttrType.Vec3:
              case bella.AttrType.Pos3:
                outNames = new List<string>() { "outNormal", "outVector", "outColor", "outVec3", "outVec4", "outVec2", "outScalar" };
                break;
              case bella.AttrType.Vec4:
              case bella.AttrType.Quat:
                outNames = new List<string>() { "outVec4", "outVector", "outVec3", "outColor", "outNormal", "outVec2", "outValue", "outScalar" };
                break;
              case bella.AttrType.Rgba:
                outNames = new List<string>() { "outColor", "outUV", "outVector", "outVec4", "outVec3", "outVec2", "outScalar" };
                break;
              case bella.AttrType.String:
                outNames = new List<string>() { "outPath", "outFile", "outNode", "outValue" };
                break;
              default:
                break;
            }

            if (outNames.Count > 0) {
              foreach (string name in outNames) {
                if (!texNode.hasOutput(name)) continue;
                input.connect(texNode.output(name));
                break;
              }
            } else {
              bella.bella.logError("don't know how to connect '{0}' to '{1}'.", texNode.name(), input.path());
            }
          }
        }
        // Applied last, from the flag field, whether or not a value or link was set above.
        if (input.SupportsOutputDisable()) input.disableOutput(ContentUI.IsOutputDisabled(input, rc));
      }
    }

    /// <summary>
    /// Refreshes the fields with ContentUI.UpdateFields, then picks a UV channel. A BellaTexture's
    /// UvChannel overrides a RenderTexture's mapping channel, and a BellaMaterial with a pbr
    /// prototype uses its own UvChannel. Any other content keeps -1, which adds no channel entry.
    /// </summary>
    public static void CopyToNode(RenderContent rc, bella.Node node, bella.Node xform, RhinoDoc doc = null) {
      ContentUI.UpdateFields(rc);
      int uvChannel = -1;

      var tex = rc as RenderTexture;
      if (tex != null) {
        uvChannel = tex.GetMappingChannel();
        var bellaTex = rc as BellaTexture;
        if (bellaTex != null) uvChannel = bellaTex.UvChannel;
      } else {
        var mat = rc as BellaMaterial;
        if (mat != null && mat.Prototype.isTypeOf("pbr")) {
          uvChannel = mat.UvChannel;
        }
      }

      // Same channel handling as for Rhino textures in CopyToInput, but the entry links this node.
      if (uvChannel > 1 && xform.hasInput("channels")) {
        // in case already there are channels on the node
        var channel = xform["channels"][0]["texture"].asNode().isNull() ? xform["channels"][0] : xform["channels"].appendElement();
        channel["channel"] = string.Format("uv{0}", uvChannel.Clamp(0, 16));
        channel["texture"] = node;
      }

      // Only top-level inputs are iterated here; object and array children are reached through
      // CopyToInput's recursion.
      foreach (var input in node.inputs()) CopyToInput(rc, input, xform, doc);
    }
    #endregion
  }
}
