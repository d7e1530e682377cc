/*
 * Keeps a per-render Bella scene in step with Rhino and with the document's shared Bella scene. A
 * document queue imports a serialized copy of the shared scene and subscribes a SceneObserver to
 * it, so later node and input edits there are mirrored into the local scene by name or id. A
 * preview queue clones only the shared material nodes. UpdateInput pushes an edited input onto
 * every matching local node, and static helpers apply one action to every active queue. Rhino's
 * begin/end update notifications and IprLocked bracket changes in Bella event groups; Dispose
 * detaches the observer and drops both scenes.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static bella_rhino.Extensions;

namespace bella_rhino
{
internal partial class ChangeQueue : global::Rhino.Render.ChangeQueue.ChangeQueue
{
  /// <summary>
  /// Uniform factor placed on the diagonal of the world's first step transform;
  /// CreateWorldWithLights can replace it with the document scale.
  /// </summary>
  double _scale = 1.0;
  bool _reportingEnabled = true;
  int _numExported = 0;
  public bool ForExport { get; set; } = false;
  DateTime _startTime = DateTime.Now;
  public List<string> Errors = new List<string>();
  ViewInfo _viewInfo = null;
  ICurrentEnvironment _currentEnv = null;
  RenderEnvironment _previewEnv = null;
  List<Rhino.Geometry.Light> _previewLights = null;
  /// <summary>
  /// Each flag is set on all active queues by the static Skip methods, and the matching Should
  /// method reads and clears it, so one set suppresses exactly one update.
  /// </summary>
  bool _SkipNextMaterialUpdate = false;
  bool _SkipNextRenderSettingsUpdate = false;
 
  LayerTable _layersTable = null;
  bool _initialGeoDone = false;
  int _instance = 0;
  /// <summary>
  /// Shared document scene from PlugIn.GetScene; the local _scene mirrors it through _gObserver.
  /// </summary>
  bella.Scene _gScene = null;
  SceneObserver _gObserver = null;
  protected bool _disposed = false;
  /// <summary>
  /// Read and written only under _iprLockedSync through the IprLocked property.
  /// </summary>
  bool _iprLocked = false;
  object _iprLockedSync = new object();
  public float gamma = 1;
  /// <summary>
  /// For each content, every local node of the source input's node type that also matches the
  /// content's kind is updated. The input path is made relative by removing the "nodeName." prefix,
  /// so "mat1.color" on node "mat1" becomes "color". A non-null disableOutput only toggles the
  /// link's output flag. A null value clears and disconnects the input. Any exception ends the
  /// whole update without a report.
  /// </summary>
  public void UpdateInput(List<RenderContent> rcs, bella.Input src, object value, System.Nullable<bool> disableOutput = null)
  {
    try
    {
      if (_disposed) return;

      bella.StringVector bellaNodeTypes = new bella.StringVector { "grass", "displacementMap" };

      // Groups every edit below into one scene event scope.
      using (new bella.Scene.EventScope(_scene))
      {
        var nodes = _scene.nodes(src.node().type());
        foreach (var rc in rcs)
        {
          var input_nodes = nodes.Where(f => f.isTypeOf(rc.Kind));
          if (!input_nodes.Any()) continue;
          foreach (var dstNode in input_nodes)
          {
            if (disableOutput != null)
            {
              var i = dstNode.findInput(src.path().Replace(src.node().name() + ".", ""));
              if (i) i.disableOutput((bool)disableOutput);
              continue;
            }

            // Grass and displacement map targets given a node or content are overwritten as a
            // whole, first from a Bella material found for the content, else from a Bella texture;
            // with neither, the node is left as it was.
            if (dstNode.isTypeOf(bellaNodeTypes) && (src.isNode() || value is RenderContent))
            // need to check existence of Bella material / texture so it can be replaced
            {
              var mat = BellaMaterial.FindBellaMaterial(rc, _doc);
              if (mat != null)
              {
                mat.CopyToNode(dstNode, bella.Node.Empty, _doc);
                dstNode.setDisplayName(rc.Name);
                continue;
              }
              var tex = BellaTexture.FindBellaTexture(rc, _doc);
              if (tex != null)
              {
                tex.CopyToNode(dstNode, bella.Node.Empty, _doc);
                dstNode.setDisplayName(rc.Name);
                continue;
              }
              continue;
            }

            var input = dstNode.findInput(src.path().Replace(src.node().name() + ".", ""));
            if (!input) continue;

            // Assigning content to a plain-valued input builds a node for it and links that node's
            // output through CreateNodeFromRC.
            if (!input.isNode() && value is RenderContent content)
            {
              CreateNodeFromRC(content, ref input, dstNode);
              continue;
            }
            
            if (value != null)
            {
              switch (src.type())
              {
                case bella.AttrType.Unknown: break;
                // Convert accepts any boxed numeric or bool value, so callers need not match the
                // exact width.
                case bella.AttrType.Bool: input.setBool(Convert.ToBoolean(value)); break;
                case bella.AttrType.Int: input.setInt(Convert.ToInt64(value)); break;//setInt setUint
                case bella.AttrType.UInt: input.setUInt(Convert.ToUInt64(value)); break;//setInt setUint
                case bella.AttrType.Real: input.setReal(Convert.ToDouble(value)); break;
                // Each vector-like case takes either the Bella type or its Rhino counterpart; any
                // other type throws InvalidCastException, which the outer catch swallows.
                case bella.AttrType.Vec2: input.setVec2(value is bella.Vec2 ? (bella.Vec2)value : ((Vector2d)value).ToVec2()); break;
                case bella.AttrType.Pos2: input.setPos2(value is bella.Pos2 ? (bella.Pos2)value : ((Point2d)value).ToPos2()); break;
                case bella.AttrType.Vec3: input.setVec3(value is bella.Vec3 ? (bella.Vec3)value : ((Vector3d)value).ToVec3()); break;
                case bella.AttrType.Pos3: input.setPos3(value is bella.Pos3 ? (bella.Pos3)value : ((Point3d)value).ToPos3()); break;
                case bella.AttrType.Vec4: input.setVec4(value is bella.Vec4 ? (bella.Vec4)value : ((Point4d)value).ToVec4()); break;
                case bella.AttrType.Quat: input.setQuat(value is bella.Quat ? (bella.Quat)value : ((Point4d)value).ToQuat()); break;
                // Only Rhino colors are converted from sRGB to linear; a Bella Rgba is stored
                // unchanged.
                case bella.AttrType.Rgba: input.setRgba(value is bella.Rgba ? (bella.Rgba)value : ((Rhino.Display.Color4f)value).ToRgba().SrgbToLinear()); break;
                case bella.AttrType.Mat3: input.setMat3(value is bella.Mat3 ? (bella.Mat3)value : ((Transform)value).ToMat3()); break;
                case bella.AttrType.Mat4: input.setMat4(value is bella.Mat4 ? (bella.Mat4)value : ((Transform)value).ToMat4()); break;
                // Lookup order: by the name NameFromContent gives, then the first node whose
                // display name equals the content name, then a newly created node.
                case bella.AttrType.Node:
                  var cq = value as RenderContent;
                  bella.Node n = _scene.findNode(util.NameFromContent(cq));
                  if (!n)
                  {
                    foreach(var mat in _scene.nodes()) if (mat.displayName() == cq.Name)
                    {
                        n = mat; break;
                    }
                  }
                  if (!n) n = CreateNodeFromRC(cq, ref input, dstNode);
                  input.setNode(n);
                  break;
                case bella.AttrType.String:
                  // On a path node, the "ext" input sets the node's path instead of a string
                  // value.
                  if (input.name() == "ext" && dstNode.isPath()) dstNode.setPath(value as string);
                  else input.setString(value as string);
                  break;
                case bella.AttrType.Array: break;
              }
            }
            else
            {
              // A null value empties node and string inputs, and every input type, including
              // unhandled ones, is then disconnected.
              switch (src.type())
              {
                case bella.AttrType.Node: input.setNode(bella.Node.Empty); break;
                case bella.AttrType.String:
                  if (dstNode.isPath()) dstNode.setPath(null);
                  else input.setString(null);
                  break;
                case bella.AttrType.Array: break;
              }
              input.disconnect();
            }
          }
        }
      }
    }
    catch (Exception) { }
  }

  // Defined nowhere in the tree; written from its two callers above. The node gets the content's
  // Bella node type and the name Builder.CreateNode gives it (so findNode(NameFromContent) finds it
  // next time) and is filled by Builder.CopyToNode; a non-node input is linked to its first
  // output that converts to the input's type.
  bella.Node CreateNodeFromRC(RenderContent rc, ref bella.Input input, bella.Node dstNode)
  {
    string type = rc.BellaNodeType();
    // Content with no Bella node type yields an empty node and leaves the input unlinked.
    if (string.IsNullOrEmpty(type)) return bella.Node.Empty;
    var node = Builder.CreateNode(_scene, type, rc);
    if (!node) return node;
    Builder.CopyToNode(rc, node, bella.Node.Empty, _doc);
    if (!input.isNode())
      foreach (var o in node.outputs()) if (bella.bella.canConvert(o.type(), input.type())) { input.connect(o); break; }
    return node;
  }


  public static void UpdateInputLinkDisabledInAllQueues(List<RenderContent> rcs, bella.Input src, bool disabled)
  {
    // Runs the toggle on every active queue so all open renders stay consistent.
    ExecuteOnActiveQueues((cq) => cq.UpdateInputLinkDisabled(rcs, src, disabled));
  }
  public void UpdateInputLinkDisabled(List<RenderContent> rcs, bella.Input src, bool disabled)
  {
    UpdateInput(rcs, src, null, disabled);
  }
  /// <summary>
  /// Consumes the one-shot flag set by SkipNextMaterialUpdate.
  /// </summary>
  bool ShouldSkipNextMaterialUpdate()
  {
    if (_SkipNextMaterialUpdate)
    {
      _SkipNextMaterialUpdate = false;
      return true;
    }
    return false;
  }

  public static void SkipNextMaterialUpdate()
  {
    ExecuteOnActiveQueues((q) => q._SkipNextMaterialUpdate = true);
  }
  bool ShouldSkipNextRenderSettingsUpdate()
  {
    if (_SkipNextRenderSettingsUpdate)
    {
      _SkipNextRenderSettingsUpdate = false;
      return true;
    }
    return false;
  }
  public static void SkipNextRenderSettingsUpdate()
  {
    ExecuteOnActiveQueues((cq) => cq._SkipNextRenderSettingsUpdate = true);
  }
  public static void RecreateWorlds()
  {
    // Rebuilds the world in every active queue.
    ExecuteOnActiveQueues((cq) => cq.CreateWorld());
  }

  void WriteLine(String fmt, params Object[] args)
  {
  }

  // This constructor is used when rendering a traditional RhinoDoc
  public ChangeQueue(IChangeQueueOwner owner, bella.Scene scene, double scale, uint docRuntimeSerialNumber, ViewInfo viewinfo, DisplayPipelineAttributes attributes, bool bRespectDisplayPipelineAttributes, bool bNotifyChanges) : base(util.PlugInId, docRuntimeSerialNumber, viewinfo, attributes, bRespectDisplayPipelineAttributes, bNotifyChanges)
  {
    // Rhino app waits are disabled while the queue is built and restored in finally, even if
    // construction fails partway.
    var oldAllowRhinoWait = Log.AllowRhinoAppWait;
    try
    {
      Log.AllowRhinoAppWait = false;
      _owner = owner;

      // Gives each queue a sequence number for diagnostic messages.
      _instance = s_instances++;
      WriteLine("ChangeQueue ctor _instance={0}", _instance);

      _scene = scene;

      _scale = scale;
      _doc = RhinoDoc.FromRuntimeSerialNumber(docRuntimeSerialNumber);
      _viewInfo = viewinfo;
      _pipelineAttributes = attributes;


      _gScene = PlugIn.GetScene(docRuntimeSerialNumber);

      _gObserver = new SceneObserver();
      // The observer is subscribed before the snapshot import, so edits made to the shared scene
      // after subscription also reach this queue.
      _gScene.subscribe(_gObserver);
      _gObserver.NodeAdded += OnNodeAdded;
      _gObserver.NodeRemoved += OnNodeRemoved;
      _gObserver.InputChanged += OnInputChanged;
      _gObserver.InputConnected += OnInputConnected;
      _gObserver.InputAdded += OnInputAdded;
      _gObserver.InputRemoved += OnInputRemoved;

      // The local scene starts as a full serialized copy of the shared document scene.
      _scene.import(_gScene.serialize());

      _currentEnv = _doc.CurrentEnvironment;
      _previewEnv = null;
      _previewLights = null;

      _layersTable = _doc.Layers;

      // Scale on the diagonal: with scale 0.001 the transform is diag(0.001, 0.001, 0.001, 1), a
      // uniform scale with no translation.
      _scene.world()["steps"][0].Set("xform", new bella.Mat4(_scale, 0, 0, 0, 0, _scale, 0, 0, 0, 0, _scale, 0, 0, 0, 0, 1));
    }
    catch (Exception ex)
    {
      // Errors are only logged, so a queue can exist with some fields left unset.
      bella.bella.logError(ex.ToString());
    }
    finally
    {
      Log.AllowRhinoAppWait = oldAllowRhinoWait;
    }
  }

  // This constructor is used when rendering to Rhino's FrameBuffer
  public ChangeQueue(bella.Scene scene, double scale, CreatePreviewEventArgs e) : base(util.PlugInId, e)
  {
    var oldAllowRhinoWait = Log.AllowRhinoAppWait;
    try
    {
      Log.AllowRhinoAppWait = false;
      _owner = null;

      _instance = s_instances++;
      WriteLine("ChangeQueue[CreatePreviewEventArgs] ctor _instance={0}", _instance);

      _scene = scene;

      _scale = scale;

      _doc = null;
      _viewInfo = null;

      // Previews use the shared scene for a null document; only its material nodes are cloned, and
      // with no observer later edits are not mirrored.
      _gScene = PlugIn.GetScene((RhinoDoc)null);
      _gObserver = null;

      foreach (var n in _gScene.nodes("material"))
        _scene.cloneNode(n, true);

      _currentEnv = null;

      _previewEnv = e.Environment;
      _previewLights = e.Lights;

      _layersTable = null;

      _scene.world()["steps"][0].Set("xform", new bella.Mat4(_scale, 0, 0, 0, 0, _scale, 0, 0, 0, 0, _scale, 0, 0, 0, 0, 1));
    }
    catch (Exception ex)
    {
      bella.bella.logError(ex.ToString());
    }
    finally
    {
      Log.AllowRhinoAppWait = oldAllowRhinoWait;
    }
  }

  ~ChangeQueue()
  {
    WriteLine("ChangeQueue dtor _instance={0}", _instance);
    // From the finalizer only the disposed flag is set and the base is disposed; observer and
    // scene cleanup run only on an explicit Dispose.
    Dispose(false);
  }
  protected override void Dispose(bool disposing)
  {
    WriteLine("ChangeQueue.Dispose(disposing={0}) -> _instance={1} _disposed={2}", disposing, _instance, _disposed);

    if (!_disposed)
    {
      // Setting the flag first makes repeated calls skip cleanup; it also stops UpdateInput,
      // begin/end notifications and ExportView.
      _disposed = true;

      if (disposing)
      {
        if (_gObserver != null)
        {
          // Unsubscribing and removing handlers keeps the shared scene from calling into a
          // disposed queue.
          _gScene?.unsubscribe(_gObserver);
          _gObserver.NodeAdded -= OnNodeAdded;
          _gObserver.NodeRemoved -= OnNodeRemoved;
          _gObserver.InputChanged -= OnInputChanged;
          _gObserver.InputConnected -= OnInputConnected;
          _gObserver.InputAdded -= OnInputAdded;
          _gObserver.InputRemoved -= OnInputRemoved;
        }
        _gScene = null;


        // Takes the same lock that guards _uvLinking elsewhere.
        lock (_uvLinkingSync)
        {
          _uvLinking.Clear();
        }

        _scene = null;
      }
    }

    try
    {
      // The base is disposed on every call, and its exceptions are reported rather than thrown.
      base.Dispose(disposing);
    }
    catch (Exception ex)
    {
      Log.ReportRhinoSdkError($"Unhandled exception in ChangeQueue.Dispose(bool): {ex}");
    }
  }

  void OnNodeAdded(object sender, bella.Node gnode)
  {
    // Nodes added to the shared scene are matched by name and cloned only when the local scene
    // lacks them.
    var node = _scene.findNode(gnode.name());
    if (!node)
    {
      _scene.cloneNode(gnode);
    }
  }
  void OnNodeRemoved(object sender, bella.Node gnode)
  {
    var node = _scene.findNode(gnode.name());
    if (node)
    {
      _scene.removeNode(node);
    }
  }
  void OnInputChanged(object sender, bella.Input ginput)
  {
    // Nodes are matched by id here; a node missing locally is cloned before its input is updated.
    var node = _scene.findNode(ginput.node().id());
    if (!node)
      node = _scene.cloneNode(ginput.node());

    var input = BellaMaterial.findInput(node, ginput.path());
    if (input)
    {
      if (ginput.isNode())
      {
        if (!ginput.asNode())
        {
          // An empty node link in the shared scene clears the local link.
          input.setNode(null);
        }
        else
        {
          // The referenced node is cloned when absent, so the local link always points at a local
          // node.
          bella.Node n = _scene.findNode(ginput.asNode().id());
          if (!n)
            n = _scene.cloneNode(ginput.asNode());
          input.Set(n);
        }
      }
      else
      {
        // Plain values are copied directly from the shared input.
        input.Set(ginput);
      }
    }
  }

  void OnInputConnected(object sender, bella.Input ginput)
  {
    var node = _scene.findNode(ginput.node().id());
    if (!node)
      node = _scene.cloneNode(ginput.node());

    var input = BellaMaterial.findInput(node, ginput.path());
    if (!input)
    {
      // Inputs whose path ends in "_od" are skipped without a warning.
      if (!ginput.path().EndsWith("_od"))
        bella.bella.logWarning("Failed to find input {0} in core scene.", ginput.path());
    }
    else if (!ginput.output())
      input.disconnect();
    else
    {
      // Unlike the other handlers, a missing output node is not cloned; the connection is ignored.
      var onode = _scene.findNode(ginput.output().node().id());
      if (!onode)
        return;

      var output = onode.output(ginput.output().name());
      if (output)
        input.connect(output);
    }
  }

  void OnInputAdded(object sender, bella.Input ginput)
  {
    var node = _scene.findNode(ginput.node().id());
    if (!node)
      node = _scene.cloneNode(ginput.node());

    // For an array element only a new element is appended to the local parent array; its value is
    // not copied here.
    if (ginput.isArrayElement())
    {
      var parent = BellaMaterial.findInput(node, ginput.parent().path());
      if (parent)
        parent.appendElement();
    }
    else
    {
      var input = BellaMaterial.findInput(node, ginput.path());
      // An input that already exists locally is left untouched.
      if (input) return;

      input = node.createInput(ginput.name(), ginput.type());
      if (input)
      {
        if (ginput.isNode())
        {
          if (!ginput.asNode())
          {
            input.setNode(null);
          }
          else
          {
            bella.Node n = _scene.findNode(ginput.asNode().id());
            if (!n)
              n = _scene.cloneNode(ginput.asNode());
            input.Set(n);
          }
        }
        else
        {
          node[ginput.name()].Set(ginput);
        }
      }
    }
  }

  void OnInputRemoved(object sender, bella.Input ginput)
  {
    var node = _scene.findNode(ginput.node().id());
    if (!node) return;

    var input = BellaMaterial.findInput(node, ginput.path());
    if (!input) return;
    
    // Array children are removed from their parent input, other inputs from the node.
    if(input.parent())
      input.parent().removeInput(input.name());
    else
      node.removeInput(input.name());
  }


  Dictionary<Guid, UInt32> _materialHashes = new Dictionary<Guid, uint>();
  Dictionary<Guid, string> _materialNodes = new Dictionary<Guid, string>();
  Dictionary<Guid, Guid> objIDsByMeshID = new Dictionary<Guid, Guid>();
  Dictionary<Guid, List<Guid>> meshIDsByObjID = new Dictionary<Guid, List<Guid>>();
  Dictionary<Guid, MultiMesh> multiMeshesByObjID = new Dictionary<Guid, MultiMesh>();

  Dictionary<UInt32, string> instancesToXformNames = new Dictionary<UInt32, string>();
  Dictionary<UInt32, Guid> instancesToNonMeshes = new Dictionary<UInt32, Guid>();
  /// <summary>
  /// Guarded by _uvLinkingSync and cleared on Dispose.
  /// </summary>
  Dictionary<uint, bella.Node> _uvLinking = new Dictionary<uint, bella.Node>();
  object _uvLinkingSync = new object();
  object sceneLock = new object();

  /// <summary>
  /// Order matters: the shared scene is parsed into the local one before the base world build, then
  /// the scale is set, and only when flushing are references, background, lights and materials
  /// applied.
  /// </summary>
  public void CreateWorldWithLights(bool flushWhenReady, bool removeUnreferenced, bool forceBackground, double scale = 0.0)
  {
    var oldAllowRhinoWait = Log.AllowRhinoAppWait;
    try
    {
      Log.AllowRhinoAppWait = false;
      if (PlugIn.RhinoClosing) return;

      if(_gScene)
        _scene.parse(_gScene.serialize());

      base.CreateWorld(flushWhenReady); // bella scene created here

      // A zero-like scale argument means the document scale is used.
      if (bella.math.zerolike(scale)) _scale = util.DocScale(_doc);
      else _scale = scale;
      _scene.world()["steps"][0].Set("xform", new bella.Mat4(_scale, 0, 0, 0, 0, _scale, 0, 0, 0, 0, _scale, 0, 0, 0, 0, 1));

      // Without a flush the scene and scale are set but no references, lights or materials are
      // added.
      if (!flushWhenReady) return; // if we're not ready to flush yet, we're done

      if (_doc != null)
        ExportReferences(_doc, _scene);

      // An image dome with no illumination override uses its background override node for
      // illumination too.
      if (forceBackground)
      {
        var env = _scene.environment();
        if (env.isTypeOf("imageDome"))
          if (bella.bella.isNull(env["overrides"]["illumination"].asNode()))
            env["overrides"]["illumination"].Set(env["overrides"]["background"]);
      }


      if (_doc != null)
      {
        // Only visible document lights are applied.
        foreach (LightObject lo in _doc.Lights)
          if (lo.Visible)
            ApplyLightChange(lo.LightGeometry);
      }

      UpdateLiveLights(null);
      UpdateDefaultAndOverrideMaterials();

      Log.HideProgress();
    }
    catch (Exception ex)
    {
      bella.bella.logError(ex.ToString());
    }
    finally
    {
      Log.AllowRhinoAppWait = oldAllowRhinoWait;
    }
  }

  /// <summary>
  /// Tries findNode, then restoreNode, and returns an empty node if neither finds one.
  /// </summary>
  bella.Node FindNode(string name)
  {
    var node = _scene.findNode(name);
    if (node) return node;

    node = _scene.restoreNode(name);
    if (node) return node;

    return bella.Node.Empty;
  }

  static bella.Node FindOrCreateNode(bella.Scene scene, string type, string name = "", string displayName = "")
  {
    // Defaults cascade: FindOrCreateNode(scene, "sun") uses name "sun" and display name "sun".
    if (string.IsNullOrEmpty(name)) name = type;
    if (string.IsNullOrWhiteSpace(displayName)) displayName = name;

    bella.Node node = scene.findNode(name);
    if (node)
    {
      return node;
    }

    node = scene.restoreNode(name);
    if (node)
    {
      return node;
    }

    return scene.createNode(type, name, displayName);
  }
  bella.Node FindOrCreateNode(string type, string name = "", string displayName = "")
  {
    return FindOrCreateNode(_scene, type, name, displayName);
  }

  public bool IsRenderingView(Rhino.DocObjects.ViewInfo viewInfo)
  {
    // False when either view is null; otherwise decided by AreViewsEqual.
    return ((ViewInfo != null) &&
            (viewInfo != null) &&
            AreViewsEqual(ViewInfo, viewInfo));
  }

  /// <summary>
  /// Measured from the queue's construction time.
  /// </summary>
  public TimeSpan ExportTime => DateTime.Now - _startTime;

  public void ReportExportPerf()
  {
    // Turns reporting off; the message uses "object" for exactly one export and "objects"
    // otherwise.
    _reportingEnabled = false;
    bella.bella.logInfo("exported {0} object{1} in {2}.", _numExported, _numExported == 1 ? "" : "s", ExportTime.Format());
  }
  public bool IprLocked
  {
    get { lock (_iprLockedSync) return _iprLocked; }
    // Only a change of value acts: locking pushes one event group and unlocking pops one, so
    // repeated assignments cannot unbalance the stack.
    set
    {
      lock (_iprLockedSync)
      {
        if (value == _iprLocked) return;

        _iprLocked = value;

        if (_iprLocked)
        {
          _scene?.pushEventGroup();
        }
        else
        {
          _scene?.popEventGroup();
        }
      }
    }
  }
  protected override void NotifyBeginUpdates()
  {
    if (_disposed) return;

    // While locked, the group opened by the lock stands in for a per-update group.
    if (IprLocked) return;
    _scene.pushEventGroup();
  }

  protected override void NotifyEndUpdates()
  {
    if (_disposed) return;

    try
    {
      // Flush runs inside its own group, which is popped in finally even when Flush throws.
      _scene.pushEventGroup();
      Flush();
    }
    catch (Exception ex)
    {
      bella.bella.logError(ex.ToString());
    }
    finally
    {
      _scene.popEventGroup();
    }

    // While locked, groups stay open and the owner is not notified; otherwise every open group is
    // popped, including the one from NotifyBeginUpdates, before the owner is told of the change.
    if (IprLocked) return;
    while (_scene.inEventGroup()) _scene.popEventGroup();

    _owner?.QueueChanged();
  }
  private void ExportView(ViewInfo viewInfo)
  {
    // The camera's parent path is passed with the camera itself.
    if (!_disposed) ExportView(viewInfo, _doc, _scene, _scene.camera(), _scene.cameraPath().parent());
  }
}
}
