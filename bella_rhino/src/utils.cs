/*
 * Holds helpers for scoped flags and scene observation. BoolScope and RenderSettingsScope set
 * state when constructed and reset it on Dispose, so a using block brackets work. SceneObserver
 * follows one bella scene at a time and re-raises each scene callback as a .NET event posted
 * asynchronously to the UI thread. Its invoking flag drops events that reach the UI thread while
 * another forwarded handler is still running.
 */
using Eto.Forms;
using Rhino;
using System;

namespace bella_rhino {
  internal class BoolScope : IDisposable {
    private Action _enter;
    private Action _exit;

    /// <summary>
    /// Enter runs immediately, so exit depends on the scope being disposed, typically by a using
    /// block.
    /// </summary>
    public BoolScope(Action enter, Action exit) {
      _enter = enter;
      _exit = exit;
      _enter!();
    }

    public void Dispose() {
      _exit!();
    }
  }

  internal class RenderSettingsScope : IDisposable {
    public RenderSettingsScope() {
      // Holds BellaRenderSettingsSection.Updating true for the scope's lifetime.
      BellaRenderSettingsSection.Updating = true;
    }

    public void Dispose() {
      BellaRenderSettingsSection.Updating = false;
    }
  }

  class SceneObserver : bella.SceneObserver, IDisposable {
    bella.Scene? _scene = null;
    bool invoking = false;
    public EventHandler<bella.Node>? NodeAdded;
    public EventHandler<bella.Node>? NodeRemoved;
    public EventHandler<bella.Input>? InputChanged;
    public EventHandler<bella.Input>? InputConnected;
    public EventHandler<bella.Input>? InputAdded;
    public EventHandler<bella.Input>? InputRemoved;

    /// <summary>
    /// Only drops the scene reference without unsubscribing; detaching from the scene is done by
    /// Unobserve.
    /// </summary>
    public override void Dispose() {
      _scene = null;
    }

    /// <summary>
    /// Unsubscribes from the previous scene first, so at most one scene feeds this observer;
    /// passing null just detaches.
    /// </summary>
    public void Observe(bella.Scene scene) {
      _scene?.unsubscribe(this);
      _scene = scene;
      _scene?.subscribe(this);
    }

    public void Unobserve() {
      _scene?.unsubscribe(this);
      _scene = null;
    }

    /// <summary>
    /// The flag is checked when the posted action runs, not when posted, so a null action or one
    /// arriving during another handler is dropped, not queued.
    /// </summary>
    void Invoke(Action? a) {
      util.RunAsyncOnUIThread(() => {
        if (invoking || a is null) return;
        using (new BoolScope(() => invoking = true, () => invoking = false)) {
          a();
        }
      });
    }

    /// <summary>
    /// Each override wraps its event in Invoke, so subscribers run on the UI thread with this
    /// observer as sender.
    /// </summary>
    public override void onNodeAdded(bella.Node node) {
      Invoke(() => {
        NodeAdded?.Invoke(this, node);
      });
    }

    public override void onNodeRemoved(bella.Node node) {
      Invoke(() => {
        NodeRemoved?.Invoke(this, node);
      });
    }

    public override void onInputChanged(bella.Input input) {
      Invoke(() => {
        InputChanged?.Invoke(this, input);
      });
    }

    public override void onInputConnected(bella.Input input) {
      Invoke(() => {
        InputConnected?.Invoke(this, input);
      });
    }

    public override void onInputAdded(bella.Input input) {
      Invoke(() => {
        InputAdded?.Invoke(this, input);
      });
    }

    public override void onInputRemoved(bella.Input input) {
      Invoke(() => {
        InputRemoved?.Invoke(this, input);
      });
    }
  }
}
