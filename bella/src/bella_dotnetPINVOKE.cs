/*
 * Wraps two native observer objects, one reporting changes to a single node and one reporting
 * changes across a scene, so that managed subclasses can receive callbacks from native code. Each
 * wrapper holds a native pointer in swigCPtr. When the wrapper created that native object itself,
 * it deletes it on Dispose or finalization. The public constructor creates the native object and
 * then registers delegates only for the callbacks a subclass overrides, found by reflection, so
 * native calls come back through the SwigDirector methods into those overrides. Calls made from
 * managed code go the other way, and the same reflection test chooses between two native entry
 * points.
 */
namespace bella
{
    using global::System;
    using global::System.Runtime.InteropServices;

    public class NodeObserver : global::System.IDisposable
    {
        /// <summary>
        /// Native pointer paired with this wrapper. As a HandleRef it keeps the wrapper reachable
        /// until each native call using it returns. It is reset to a zero handle once disposed.
        /// </summary>
        private global::System.Runtime.InteropServices.HandleRef swigCPtr;
        /// <summary>
        /// True when this wrapper created the native object and must delete it. Dispose clears it
        /// before deleting, so the delete runs at most once.
        /// </summary>
        protected bool swigCMemOwn;
        /// <summary>
        /// Delegates handed to native code in SwigDirectorConnect. Native code holds only function
        /// pointers, so these fields keep the delegates from being garbage collected while the
        /// wrapper lives. A field stays null when the matching method is not overridden.
        /// </summary>
        private SwigDelegateNodeObserver_0 swigDelegate0;
        private SwigDelegateNodeObserver_1 swigDelegate1;
        private SwigDelegateNodeObserver_2 swigDelegate2;
        private SwigDelegateNodeObserver_3 swigDelegate3;
        private SwigDelegateNodeObserver_4 swigDelegate4;
        /// <summary>
        /// Wraps an existing native pointer; with cMemoryOwn false, Dispose leaves the native
        /// object alone. Unlike the public constructor, this path never calls SwigDirectorConnect,
        /// so no callbacks are registered.
        /// </summary>
        internal NodeObserver(global::System.IntPtr cPtr, bool cMemoryOwn) {
            swigCMemOwn = cMemoryOwn;
            swigCPtr = new global::System.Runtime.InteropServices.HandleRef(this, cPtr);
        }

        /// <summary>
        /// A null wrapper becomes a zero handle, so native code receives a null pointer instead of
        /// this method throwing.
        /// </summary>
        internal static global::System.Runtime.InteropServices.HandleRef getCPtr(NodeObserver obj) {
            return (obj == null) ? new global::System.Runtime.InteropServices.HandleRef(null, global::System.IntPtr.Zero) : obj.swigCPtr;
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~NodeObserver() {
            Dispose();
        }

        public virtual void Dispose() {
            // Locking this makes concurrent Dispose calls run one at a time, and the zero-handle
            // check turns every call after the first into a no-op.
            lock(this) {
                if(swigCPtr.Handle != global::System.IntPtr.Zero) {
                    if (swigCMemOwn) {
                        swigCMemOwn = false;
                        PInvoke.delete_NodeObserver(swigCPtr);
                    }
                    // The handle is cleared even when this wrapper did not own the object, so
                    // later calls pass a zero pointer rather than one to an object this wrapper no
                    // longer tracks.
                    swigCPtr = new global::System.Runtime.InteropServices.HandleRef(null, global::System.IntPtr.Zero);
                }
                // Finalization is suppressed on every path, including when the handle was already
                // zero.
                global::System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// When a subclass overrides this method, the SwigExplicit entry point is used, and a
        /// base.onRemoved() call from inside that override also lands there. Otherwise the plain
        /// native entry point runs. The reflection lookup is repeated on each call.
        /// </summary>
        public virtual void onRemoved() {
            if (SwigDerivedClassHasMethod("onRemoved", swigMethodTypes0))
                PInvoke.NodeObserver_onRemovedSwigExplicitNodeObserver(swigCPtr);
            else
                PInvoke.NodeObserver_onRemoved(swigCPtr);
        }

        /// <summary>
        /// prev is passed through PInvoke.Utf8 and its handleRef given to native code; both
        /// branches convert it the same way.
        /// </summary>
        public virtual void onRenamed(string prev) {
            if (SwigDerivedClassHasMethod("onRenamed", swigMethodTypes1))
                PInvoke.NodeObserver_onRenamedSwigExplicitNodeObserver(swigCPtr, new PInvoke.Utf8(prev).handleRef);
            else
                PInvoke.NodeObserver_onRenamed(swigCPtr, new PInvoke.Utf8(prev).handleRef);
        }

        public virtual void onConverted(Node to) {
            if (SwigDerivedClassHasMethod("onConverted", swigMethodTypes2))
                PInvoke.NodeObserver_onConvertedSwigExplicitNodeObserver(swigCPtr, Node.getCPtr(to));
            else
                PInvoke.NodeObserver_onConverted(swigCPtr, Node.getCPtr(to));
            // Native code may leave an exception pending instead of throwing across the boundary.
            // It is rethrown here as a managed exception after the call returns. onRemoved and
            // onRenamed make no such check.
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        /// <summary>
        /// swigMethodTypes3 and swigMethodTypes4 hold identical parameter lists, so onInputChanged
        /// and onInputConnected are told apart only by name in the reflection lookup.
        /// </summary>
        public virtual void onInputChanged(Input input) {
            if (SwigDerivedClassHasMethod("onInputChanged", swigMethodTypes3))
                PInvoke.NodeObserver_onInputChangedSwigExplicitNodeObserver(swigCPtr, Input.getCPtr(input));
            else
                PInvoke.NodeObserver_onInputChanged(swigCPtr, Input.getCPtr(input));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        public virtual void onInputConnected(Input input) {
            if (SwigDerivedClassHasMethod("onInputConnected", swigMethodTypes4))
                PInvoke.NodeObserver_onInputConnectedSwigExplicitNodeObserver(swigCPtr, Input.getCPtr(input));
            else
                PInvoke.NodeObserver_onInputConnected(swigCPtr, Input.getCPtr(input));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        /// <summary>
        /// The chained constructor sets swigCPtr and ownership before SwigDirectorConnect runs,
        /// which matters because registration passes swigCPtr to native code.
        /// </summary>
        public NodeObserver() : this(PInvoke.new_NodeObserver(), true) {
            SwigDirectorConnect();
        }

  /// <summary>
  /// GetType() already returns the most-derived type while this base constructor runs, so overrides
  /// are detected before the subclass constructor body executes.
  /// </summary>
  private void SwigDirectorConnect() {
    if (SwigDerivedClassHasMethod("onRemoved", swigMethodTypes0))
      swigDelegate0 = new SwigDelegateNodeObserver_0(SwigDirectoronRemoved);
    if (SwigDerivedClassHasMethod("onRenamed", swigMethodTypes1))
      swigDelegate1 = new SwigDelegateNodeObserver_1(SwigDirectoronRenamed);
    if (SwigDerivedClassHasMethod("onConverted", swigMethodTypes2))
      swigDelegate2 = new SwigDelegateNodeObserver_2(SwigDirectoronConverted);
    if (SwigDerivedClassHasMethod("onInputChanged", swigMethodTypes3))
      swigDelegate3 = new SwigDelegateNodeObserver_3(SwigDirectoronInputChanged);
    if (SwigDerivedClassHasMethod("onInputConnected", swigMethodTypes4))
      swigDelegate4 = new SwigDelegateNodeObserver_4(SwigDirectoronInputConnected);
    // All five slots are passed positionally in index order, each null when its method is not
    // overridden.
    PInvoke.NodeObserver_director_connect(swigCPtr, swigDelegate0, swigDelegate1, swigDelegate2, swigDelegate3, swigDelegate4);
  }

  /// <summary>
  /// Looks up methodName with exactly the given parameter types on the runtime type, public or not.
  /// The found method's DeclaringType is the most-derived class that declares or overrides it, and
  /// IsSubclassOf returns false for NodeObserver itself. Example: for class A : NodeObserver
  /// overriding onRenamed(string), the lookup yields A.onRenamed, A is a subclass, so the result is
  /// true. On a plain NodeObserver, DeclaringType is NodeObserver and the result is false.
  /// </summary>
  private bool SwigDerivedClassHasMethod(string methodName, global::System.Type[] methodTypes) {
    global::System.Reflection.MethodInfo methodInfo = this.GetType().GetMethod(methodName, global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, methodTypes, null);
    bool hasDerivedMethod = methodInfo.DeclaringType.IsSubclassOf(typeof(NodeObserver));
    return hasDerivedMethod;
  }

  /// <summary>
  /// Native code calls back into these methods, and each one dispatches through the virtual method
  /// so the subclass override runs.
  /// </summary>
  private void SwigDirectoronRemoved() {
    onRemoved();
  }

  /// <summary>
  /// The native string pointer is converted with PInvoke.Utf8.FromNative before the override sees
  /// it.
  /// </summary>
  private void SwigDirectoronRenamed(global::System.IntPtr prev) {
    onRenamed(PInvoke.Utf8.FromNative(prev));
  }

  /// <summary>
  /// The raw pointer is wrapped in a new Node, with true as the second constructor argument, before
  /// being handed to the override.
  /// </summary>
  private void SwigDirectoronConverted(global::System.IntPtr to) {
    onConverted(new Node(to, true));
  }

  /// <summary>
  /// Each callback builds a fresh Input wrapper around the pointer it receives.
  /// </summary>
  private void SwigDirectoronInputChanged(global::System.IntPtr input) {
    onInputChanged(new Input(input, true));
  }

  private void SwigDirectoronInputConnected(global::System.IntPtr input) {
    onInputConnected(new Input(input, true));
  }

  /// <summary>
  /// Parameter lists for the reflection lookup. The number in each name matches the delegate field,
  /// delegate type and registration slot for the same method. An empty array selects the
  /// parameterless overload.
  /// </summary>
  private static global::System.Type[] swigMethodTypes0 = new global::System.Type[] {  };
  private static global::System.Type[] swigMethodTypes1 = new global::System.Type[] { typeof(string) };
  private static global::System.Type[] swigMethodTypes2 = new global::System.Type[] { typeof(Node) };
  private static global::System.Type[] swigMethodTypes3 = new global::System.Type[] { typeof(Input) };
  private static global::System.Type[] swigMethodTypes4 = new global::System.Type[] { typeof(Input) };
  /// <summary>
  /// Native-callable signatures: object and string arguments arrive as raw IntPtr values, which the
  /// SwigDirector methods convert.
  /// </summary>
  public delegate void SwigDelegateNodeObserver_0();
  public delegate void SwigDelegateNodeObserver_1(global::System.IntPtr prev);
  public delegate void SwigDelegateNodeObserver_2(global::System.IntPtr to);
  public delegate void SwigDelegateNodeObserver_3(global::System.IntPtr input);
  public delegate void SwigDelegateNodeObserver_4(global::System.IntPtr input);

}

    /// <summary>
    /// Uses the same ownership, dispatch and callback registration scheme as NodeObserver, here
    /// over twelve scene callbacks numbered 0 to 11.
    /// </summary>
    public class SceneObserver : global::System.IDisposable {
        private global::System.Runtime.InteropServices.HandleRef swigCPtr;
        protected bool swigCMemOwn;
        /// <summary>
        /// These delegates are kept as fields for the same reason as in NodeObserver: native code
        /// holds only function pointers to them.
        /// </summary>
        private SwigDelegateSceneObserver_0 swigDelegate0;
        private SwigDelegateSceneObserver_1 swigDelegate1;
        private SwigDelegateSceneObserver_2 swigDelegate2;
        private SwigDelegateSceneObserver_3 swigDelegate3;
        private SwigDelegateSceneObserver_4 swigDelegate4;
        private SwigDelegateSceneObserver_5 swigDelegate5;
        private SwigDelegateSceneObserver_6 swigDelegate6;
        private SwigDelegateSceneObserver_7 swigDelegate7;
        private SwigDelegateSceneObserver_8 swigDelegate8;
        private SwigDelegateSceneObserver_9 swigDelegate9;
        private SwigDelegateSceneObserver_10 swigDelegate10;
        private SwigDelegateSceneObserver_11 swigDelegate11;
        /// <summary>
        /// Like NodeObserver's internal constructor, this wraps an existing pointer and registers
        /// no callbacks.
        /// </summary>
        internal SceneObserver(global::System.IntPtr cPtr, bool cMemoryOwn) {
            swigCMemOwn = cMemoryOwn;
            swigCPtr = new global::System.Runtime.InteropServices.HandleRef(this, cPtr);
        }

        internal static global::System.Runtime.InteropServices.HandleRef getCPtr(SceneObserver obj) {
            return (obj == null) ? new global::System.Runtime.InteropServices.HandleRef(null, global::System.IntPtr.Zero) : obj.swigCPtr;
        }

        ~SceneObserver() {
            Dispose();
        }

        /// <summary>
        /// Same rules as NodeObserver.Dispose: delete only when owned, clear the handle, and turn
        /// later calls into no-ops.
        /// </summary>
        public virtual void Dispose() {
            lock(this) {
                if(swigCPtr.Handle != global::System.IntPtr.Zero) {
                    if (swigCMemOwn) {
                        swigCMemOwn = false;
                        PInvoke.delete_SceneObserver(swigCPtr);
                    }
                    swigCPtr = new global::System.Runtime.InteropServices.HandleRef(null, global::System.IntPtr.Zero);
                }
                global::System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Every callback with an object argument checks for a pending native exception after the
        /// call. The four group callbacks below make no such check.
        /// </summary>
        public virtual void onNodeAdded(Node node) {
            if (SwigDerivedClassHasMethod("onNodeAdded", swigMethodTypes0))
                PInvoke.SceneObserver_onNodeAddedSwigExplicitSceneObserver(swigCPtr, Node.getCPtr(node));
            else
                PInvoke.SceneObserver_onNodeAdded(swigCPtr, Node.getCPtr(node));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        public virtual void onNodeRemoved(Node node) {
            if (SwigDerivedClassHasMethod("onNodeRemoved", swigMethodTypes1))
                PInvoke.SceneObserver_onNodeRemovedSwigExplicitSceneObserver(swigCPtr, Node.getCPtr(node));
            else
                PInvoke.SceneObserver_onNodeRemoved(swigCPtr, Node.getCPtr(node));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        /// <summary>
        /// prev is converted through PInvoke.Utf8 in both branches. An override is detected only if
        /// it takes exactly (Node, string).
        /// </summary>
        public virtual void onNodeRenamed(Node node, string prev) {
            if (SwigDerivedClassHasMethod("onNodeRenamed", swigMethodTypes2))
                PInvoke.SceneObserver_onNodeRenamedSwigExplicitSceneObserver(swigCPtr, Node.getCPtr(node), new PInvoke.Utf8(prev).handleRef);
            else
                PInvoke.SceneObserver_onNodeRenamed(swigCPtr, Node.getCPtr(node), new PInvoke.Utf8(prev).handleRef);
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        /// <summary>
        /// from and to keep this order in both directions; SwigDirectoronNodeConverted passes them
        /// back in the same positions.
        /// </summary>
        public virtual void onNodeConverted(Node from, Node to) {
            if (SwigDerivedClassHasMethod("onNodeConverted", swigMethodTypes3))
                PInvoke.SceneObserver_onNodeConvertedSwigExplicitSceneObserver(swigCPtr, Node.getCPtr(from), Node.getCPtr(to));
            else
                PInvoke.SceneObserver_onNodeConverted(swigCPtr, Node.getCPtr(from), Node.getCPtr(to));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        public virtual void onInputAdded(Input input) {
            if (SwigDerivedClassHasMethod("onInputAdded", swigMethodTypes4))
                PInvoke.SceneObserver_onInputAddedSwigExplicitSceneObserver(swigCPtr, Input.getCPtr(input));
            else
                PInvoke.SceneObserver_onInputAdded(swigCPtr, Input.getCPtr(input));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        public virtual void onInputRemoved(Input input) {
            if (SwigDerivedClassHasMethod("onInputRemoved", swigMethodTypes5))
                PInvoke.SceneObserver_onInputRemovedSwigExplicitSceneObserver(swigCPtr, Input.getCPtr(input));
            else
                PInvoke.SceneObserver_onInputRemoved(swigCPtr, Input.getCPtr(input));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        public virtual void onInputChanged(Input input) {
            if (SwigDerivedClassHasMethod("onInputChanged", swigMethodTypes6))
                PInvoke.SceneObserver_onInputChangedSwigExplicitSceneObserver(swigCPtr, Input.getCPtr(input));
            else
                PInvoke.SceneObserver_onInputChanged(swigCPtr, Input.getCPtr(input));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        public virtual void onInputConnected(Input input) {
            if (SwigDerivedClassHasMethod("onInputConnected", swigMethodTypes7))
                PInvoke.SceneObserver_onInputConnectedSwigExplicitSceneObserver(swigCPtr, Input.getCPtr(input));
            else
                PInvoke.SceneObserver_onInputConnected(swigCPtr, Input.getCPtr(input));
            if (PInvoke.SWIGPendingException.Pending) throw PInvoke.SWIGPendingException.Retrieve();
        }

        /// <summary>
        /// The begin and end group callbacks take no arguments. Nothing in this class checks that
        /// begin and end calls are paired.
        /// </summary>
        public virtual void onBeginEventGroup() {
            if (SwigDerivedClassHasMethod("onBeginEventGroup", swigMethodTypes8))
                PInvoke.SceneObserver_onBeginEventGroupSwigExplicitSceneObserver(swigCPtr);
            else
                PInvoke.SceneObserver_onBeginEventGroup(swigCPtr);
        }

        public virtual void onEndEventGroup() {
            if (SwigDerivedClassHasMethod("onEndEventGroup", swigMethodTypes9))
                PInvoke.SceneObserver_onEndEventGroupSwigExplicitSceneObserver(swigCPtr);
            else
                PInvoke.SceneObserver_onEndEventGroup(swigCPtr);
        }

        public virtual void onBeginUndoGroup() {
            if (SwigDerivedClassHasMethod("onBeginUndoGroup", swigMethodTypes10))
                PInvoke.SceneObserver_onBeginUndoGroupSwigExplicitSceneObserver(swigCPtr);
            else
                PInvoke.SceneObserver_onBeginUndoGroup(swigCPtr);
        }

        public virtual void onEndUndoGroup() {
            if (SwigDerivedClassHasMethod("onEndUndoGroup", swigMethodTypes11))
                PInvoke.SceneObserver_onEndUndoGroupSwigExplicitSceneObserver(swigCPtr);
            else
                PInvoke.SceneObserver_onEndUndoGroup(swigCPtr);
        }

        /// <summary>
        /// Creates and owns a new native object, then registers callbacks; the order matters
        /// because registration uses the swigCPtr set by the chained constructor.
        /// </summary>
        public SceneObserver() : this(PInvoke.new_SceneObserver(), true) {
            SwigDirectorConnect();
        }

  private void SwigDirectorConnect() {
    if (SwigDerivedClassHasMethod("onNodeAdded", swigMethodTypes0))
      swigDelegate0 = new SwigDelegateSceneObserver_0(SwigDirectoronNodeAdded);
    if (SwigDerivedClassHasMethod("onNodeRemoved", swigMethodTypes1))
      swigDelegate1 = new SwigDelegateSceneObserver_1(SwigDirectoronNodeRemoved);
    if (SwigDerivedClassHasMethod("onNodeRenamed", swigMethodTypes2))
      swigDelegate2 = new SwigDelegateSceneObserver_2(SwigDirectoronNodeRenamed);
    if (SwigDerivedClassHasMethod("onNodeConverted", swigMethodTypes3))
      swigDelegate3 = new SwigDelegateSceneObserver_3(SwigDirectoronNodeConverted);
    if (SwigDerivedClassHasMethod("onInputAdded", swigMethodTypes4))
      swigDelegate4 = new SwigDelegateSceneObserver_4(SwigDirectoronInputAdded);
    if (SwigDerivedClassHasMethod("onInputRemoved", swigMethodTypes5))
      swigDelegate5 = new SwigDelegateSceneObserver_5(SwigDirectoronInputRemoved);
    if (SwigDerivedClassHasMethod("onInputChanged", swigMethodTypes6))
      swigDelegate6 = new SwigDelegateSceneObserver_6(SwigDirectoronInputChanged);
    if (SwigDerivedClassHasMethod("onInputConnected", swigMethodTypes7))
      swigDelegate7 = new SwigDelegateSceneObserver_7(SwigDirectoronInputConnected);
    if (SwigDerivedClassHasMethod("onBeginEventGroup", swigMethodTypes8))
      swigDelegate8 = new SwigDelegateSceneObserver_8(SwigDirectoronBeginEventGroup);
    if (SwigDerivedClassHasMethod("onEndEventGroup", swigMethodTypes9))
      swigDelegate9 = new SwigDelegateSceneObserver_9(SwigDirectoronEndEventGroup);
    if (SwigDerivedClassHasMethod("onBeginUndoGroup", swigMethodTypes10))
      swigDelegate10 = new SwigDelegateSceneObserver_10(SwigDirectoronBeginUndoGroup);
    if (SwigDerivedClassHasMethod("onEndUndoGroup", swigMethodTypes11))
      swigDelegate11 = new SwigDelegateSceneObserver_11(SwigDirectoronEndUndoGroup);
    // All twelve delegates are passed positionally in index order, with null for each callback the
    // subclass does not override.
    PInvoke.SceneObserver_director_connect(swigCPtr, swigDelegate0, swigDelegate1, swigDelegate2, swigDelegate3, swigDelegate4, swigDelegate5, swigDelegate6, swigDelegate7, swigDelegate8, swigDelegate9, swigDelegate10, swigDelegate11);
  }

  /// <summary>
  /// Same test as NodeObserver's, against SceneObserver: true only when the matching method is
  /// declared in a subclass.
  /// </summary>
  private bool SwigDerivedClassHasMethod(string methodName, global::System.Type[] methodTypes) {
    global::System.Reflection.MethodInfo methodInfo = this.GetType().GetMethod(methodName, global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, methodTypes, null);
    bool hasDerivedMethod = methodInfo.DeclaringType.IsSubclassOf(typeof(SceneObserver));
    return hasDerivedMethod;
  }

  private void SwigDirectoronNodeAdded(global::System.IntPtr node) {
    onNodeAdded(new Node(node, true));
  }

  private void SwigDirectoronNodeRemoved(global::System.IntPtr node) {
    onNodeRemoved(new Node(node, true));
  }

  /// <summary>
  /// Both arguments are converted in order: node becomes a new Node and prev goes through
  /// PInvoke.Utf8.FromNative.
  /// </summary>
  private void SwigDirectoronNodeRenamed(global::System.IntPtr node, global::System.IntPtr prev) {
    onNodeRenamed(new Node(node, true), PInvoke.Utf8.FromNative(prev));
  }

  /// <summary>
  /// Two separate Node wrappers are built, one per pointer, even if both pointers are equal.
  /// </summary>
  private void SwigDirectoronNodeConverted(global::System.IntPtr from, global::System.IntPtr to) {
    onNodeConverted(new Node(from, true), new Node(to, true));
  }

  private void SwigDirectoronInputAdded(global::System.IntPtr input) {
    onInputAdded(new Input(input, true));
  }

  private void SwigDirectoronInputRemoved(global::System.IntPtr input) {
    onInputRemoved(new Input(input, true));
  }

  private void SwigDirectoronInputChanged(global::System.IntPtr input) {
    onInputChanged(new Input(input, true));
  }

  private void SwigDirectoronInputConnected(global::System.IntPtr input) {
    onInputConnected(new Input(input, true));
  }

  /// <summary>
  /// The parameterless callbacks forward straight to their virtual methods.
  /// </summary>
  private void SwigDirectoronBeginEventGroup() {
    onBeginEventGroup();
  }

  private void SwigDirectoronEndEventGroup() {
    onEndEventGroup();
  }

  private void SwigDirectoronBeginUndoGroup() {
    onBeginUndoGroup();
  }

  private void SwigDirectoronEndUndoGroup() {
    onEndUndoGroup();
  }

  /// <summary>
  /// swigMethodTypes0 and swigMethodTypes1 match, and so do swigMethodTypes4 through
  /// swigMethodTypes7, so the lookup tells those methods apart by name alone.
  /// </summary>
  private static global::System.Type[] swigMethodTypes0 = new global::System.Type[] { typeof(Node) };
  private static global::System.Type[] swigMethodTypes1 = new global::System.Type[] { typeof(Node) };
  private static global::System.Type[] swigMethodTypes2 = new global::System.Type[] { typeof(Node), typeof(string) };
  private static global::System.Type[] swigMethodTypes3 = new global::System.Type[] { typeof(Node), typeof(Node) };
  private static global::System.Type[] swigMethodTypes4 = new global::System.Type[] { typeof(Input) };
  private static global::System.Type[] swigMethodTypes5 = new global::System.Type[] { typeof(Input) };
  private static global::System.Type[] swigMethodTypes6 = new global::System.Type[] { typeof(Input) };
  private static global::System.Type[] swigMethodTypes7 = new global::System.Type[] { typeof(Input) };
  private static global::System.Type[] swigMethodTypes8 = new global::System.Type[] {  };
  private static global::System.Type[] swigMethodTypes9 = new global::System.Type[] {  };
  private static global::System.Type[] swigMethodTypes10 = new global::System.Type[] {  };
  private static global::System.Type[] swigMethodTypes11 = new global::System.Type[] {  };
  /// <summary>
  /// Native-callable signatures. Index 2 carries the node pointer and then the previous name as a
  /// raw pointer, and index 3 carries from and then to.
  /// </summary>
  public delegate void SwigDelegateSceneObserver_0(global::System.IntPtr node);
  public delegate void SwigDelegateSceneObserver_1(global::System.IntPtr node);
  public delegate void SwigDelegateSceneObserver_2(global::System.IntPtr node, global::System.IntPtr prev);
  public delegate void SwigDelegateSceneObserver_3(global::System.IntPtr from, global::System.IntPtr to);
  public delegate void SwigDelegateSceneObserver_4(global::System.IntPtr input);
  public delegate void SwigDelegateSceneObserver_5(global::System.IntPtr input);
  public delegate void SwigDelegateSceneObserver_6(global::System.IntPtr input);
  public delegate void SwigDelegateSceneObserver_7(global::System.IntPtr input);
  public delegate void SwigDelegateSceneObserver_8();
  public delegate void SwigDelegateSceneObserver_9();
  public delegate void SwigDelegateSceneObserver_10();
  public delegate void SwigDelegateSceneObserver_11();

}
}
