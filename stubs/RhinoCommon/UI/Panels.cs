// Stand-in for the host's dock panels (Rhino.UI.Panels, PanelType): plug-ins register panel classes; opening a panel
// makes one instance per document (or one in all), which GetPanel returns, and loads it as the host's dock shows it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.UI
{
    public enum PanelType { PerDoc = 0, System = 1 }

    public static class Panels
    {
        class Registration
        {
            public Rhino.PlugIns.PlugIn PlugIn; public Type Type; public string Caption; public Icon Icon; public PanelType PanelType;
        }

        static readonly Dictionary<Guid, Registration> s_registered = new Dictionary<Guid, Registration>();
        static readonly Dictionary<Tuple<Guid, uint>, object> s_open = new Dictionary<Tuple<Guid, uint>, object>();

        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugin, Type panelType, string caption, Icon icon, PanelType panelBehavior)
        {
            if (panelType == null) throw new ArgumentNullException(nameof(panelType));
            lock (s_registered)
                s_registered[panelType.GUID] = new Registration { PlugIn = plugin, Type = panelType, Caption = caption, Icon = icon, PanelType = panelBehavior };
        }

        /// <summary>The registered panel ids (host side).</summary>
        public static Guid[] RegisteredPanels { get { lock (s_registered) return s_registered.Keys.ToArray(); } }
        public static string PanelCaption(Guid panelId) { lock (s_registered) return s_registered.TryGetValue(panelId, out var r) ? r.Caption : null; }

        /// <summary>
        /// makeSelectedPanel is ignored in this stub, while in Rhino it decides whether the opened
        /// panel becomes the selected tab.
        /// </summary>
        public static bool OpenPanel(Type panelType, bool makeSelectedPanel) => panelType != null && OpenPanel(panelType.GUID);
        public static bool OpenPanel(Type panelType) => OpenPanel(panelType, true);

        /// <summary>Makes (if needed) the panel's instance for the active document.</summary>
        public static bool OpenPanel(Guid panelId) => GetOrCreate(panelId, RhinoDoc.ActiveDoc, true) != null;

        /// <summary>
        /// Unlike Rhino, which reports whether the panel is shown on screen, this stub reports only
        /// whether an instance exists for the active document, or a single shared one for a system
        /// panel.
        /// </summary>
        public static bool IsPanelVisible(Guid panelId)
        {
            var key = Key(panelId, RhinoDoc.ActiveDoc);
            lock (s_open) return key != null && s_open.ContainsKey(key);
        }

        public static void ClosePanel(Guid panelId)
        {
            var key = Key(panelId, RhinoDoc.ActiveDoc);
            if (key == null) return;
            object panel;
            lock (s_open) { if (!s_open.TryGetValue(key, out panel)) return; s_open.Remove(key); }
            (panel as IDisposable)?.Dispose();
        }

        public static T GetPanel<T>(RhinoDoc doc) where T : class => GetOrCreate(typeof(T).GUID, doc, false) as T;
        public static object GetPanel(Guid panelId, RhinoDoc doc) => GetOrCreate(panelId, doc, false);

        static Tuple<Guid, uint> Key(Guid panelId, RhinoDoc doc)
        {
            Registration r;
            lock (s_registered) if (!s_registered.TryGetValue(panelId, out r)) return null;
            return Tuple.Create(panelId, r.PanelType == PanelType.PerDoc ? (doc?.RuntimeSerialNumber ?? 0u) : 0u);
        }

        static object GetOrCreate(Guid panelId, RhinoDoc doc, bool create)
        {
            Registration r;
            lock (s_registered) if (!s_registered.TryGetValue(panelId, out r)) return null;
            var key = Key(panelId, doc);
            lock (s_open)
            {
                if (s_open.TryGetValue(key, out var existing)) return existing;
                if (!create) return null;
            }
            object panel = r.Type.GetConstructor(new[] { typeof(uint) }) != null
                ? Activator.CreateInstance(r.Type, doc?.RuntimeSerialNumber ?? 0u)
                : Activator.CreateInstance(r.Type);
            lock (s_open) s_open[key] = panel;
            (panel as Eto.Forms.Control)?.AttachNative(); // shown in the host's dock: loaded
            return panel;
        }
    }
}
