// Stand-in for the host's Eto set-up (Rhino.UI.RhinoEtoApp, EtoExtensions, DrawingUtilities): the host starts Eto for
// its plug-ins with a headless platform — one DispatchProxy handler per Eto handler interface that keeps property
// values — so that Eto controls can be created and read back without a screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.UI
{
    /// <summary>An Eto handler that stores what is set on it and gives it back; other calls return defaults.</summary>
    public class HeadlessHandlerProxy : DispatchProxy
    {
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var rt = method.ReturnType;
            var slider = method.DeclaringType == typeof(Eto.Forms.Slider.IHandler);
            if ((slider || method.DeclaringType == typeof(Eto.Forms.NumericStepper.IHandler)) && method.Name.EndsWith("Value", StringComparison.Ordinal))
            {
                // A stepper or slider keeps its value within its limits (Eto's until set: any value, a slider's 0 to 100),
                // also when the limits change, as Eto's handlers do.
                if (method.Name.StartsWith("set_", StringComparison.Ordinal)) _properties[method.Name.Substring(4)] = args[0];
                var min = _properties.TryGetValue("MinValue", out var lo) ? Convert.ToDouble(lo) : slider ? 0 : double.MinValue;
                var max = _properties.TryGetValue("MaxValue", out var hi) ? Convert.ToDouble(hi) : slider ? 100 : double.MaxValue;
                var value = Math.Max(min, Math.Min(max, _properties.TryGetValue("Value", out var val) ? Convert.ToDouble(val) : 0));
                _properties["Value"] = Convert.ChangeType(value, slider ? typeof(int) : typeof(double));
                return rt == typeof(void) ? null : Convert.ChangeType(method.Name == "get_MinValue" ? min : method.Name == "get_MaxValue" ? max : value, rt);
            }
            if (method.Name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0 && _properties.TryGetValue(method.Name.Substring(4), out var v) && rt.IsInstanceOfType(v))
                return v;
            if ((method.Name == "get_Enabled" || method.Name == "get_Visible") && rt == typeof(bool))
                return true; // a control is enabled and visible until it is disabled or hidden
            if (method.Name == "get_ClientSize" && rt == typeof(Eto.Drawing.Size)) // no layout: the client area is the size asked for
                return new Eto.Drawing.Size(_properties.TryGetValue("Width", out var w) ? (int)w : 0, _properties.TryGetValue("Height", out var h) ? (int)h : 0);
            if (method.Name == "get_RecurseToChildren")
                return true; // a container loads its children with it
            if (method.Name == "get_VisualControls")
                return (_properties.TryGetValue("Widget", out var w) ? (w as Eto.Forms.Container)?.Controls : null) ?? Enumerable.Empty<Eto.Forms.Control>();
            if (method.Name == "get_Font" && rt == typeof(Eto.Drawing.Font)) // a control shows the default font until one is set
                return _properties["Font"] = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Default);
            if (method.Name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
            {
                _properties[method.Name.Substring(4)] = args[0];
                return null;
            }
            if (method.Name == "Show" && method.DeclaringType == typeof(Eto.Forms.ContextMenu.IHandler) && _properties.TryGetValue("Widget", out var menu))
                HeadlessEtoPlatform.ShownMenu = (Eto.Forms.ContextMenu)menu; // the user now picks from it
            if (method.Name == "ShowModal" && method.DeclaringType == typeof(Eto.Forms.Dialog.IHandler) && _properties.TryGetValue("Widget", out var dialog))
                HeadlessEtoPlatform.ShownDialog = (Eto.Forms.Dialog)dialog; // returns at once: the user picks in it afterwards
            if ((method.Name == "Invoke" || method.Name == "AsyncInvoke") && args.Length == 1 && args[0] is Action action)
                action(); // the application's UI-thread calls run at once (there is one thread)
            if (method.Name == "Create")
            {
                // A handler made from values (a font from its family and size, …) gives them back.
                var ps = method.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                {
                    if (args[i] == null) continue;
                    _properties[char.ToUpperInvariant(ps[i].Name[0]) + ps[i].Name.Substring(1)] = args[i];
                    if (ps[i].Name == "familyName") _properties["Name"] = args[i];
                    if (args[i] is Eto.Drawing.FontFamily family) _properties["FamilyName"] = family.Name;
                }
            }
            return rt.IsValueType && rt != typeof(void) ? Activator.CreateInstance(rt) : null;
        }
    }

    /// <summary>A headless Eto platform: every handler interface of Eto (named by a [Handler] attribute, or a nested IHandler such as the brushes' shared ones) gets a proxy.</summary>
    public class HeadlessEtoPlatform : Eto.Platform
    {
        public override string ID => "headless";
        public override bool IsDesktop => true;

        /// <summary>The context menu shown last (a user picks its items with PerformClick).</summary>
        public static Eto.Forms.ContextMenu ShownMenu { get; internal set; }

        /// <summary>The modal dialog shown last (a user works in it through its controls' callbacks).</summary>
        public static Eto.Forms.Dialog ShownDialog { get; internal set; }

        public HeadlessEtoPlatform()
        {
            var create = typeof(DispatchProxy).GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            var handlers = typeof(Eto.Platform).Assembly.GetTypes()
                .SelectMany(t => t.GetCustomAttributes(typeof(Eto.HandlerAttribute), false).Cast<Eto.HandlerAttribute>())
                .Select(a => a.Type)
                .Concat(typeof(Eto.Platform).Assembly.GetTypes().Where(t => t.Name == "IHandler" && t.IsNestedPublic))
                .Where(t => t != null && t.IsInterface).Distinct();
            foreach (var h in handlers)
            {
                var make = create.MakeGenericMethod(h, typeof(HeadlessHandlerProxy));
                Add(h, () => make.Invoke(null, null));
            }
        }
    }

    public static class RhinoEtoApp
    {
        static readonly object s_sync = new object();
        static Eto.Forms.Window s_mainWindow;

        /// <summary>Host side: starts Eto with the headless platform (once), as the host does before loading plug-ins.</summary>
        public static void Initialize()
        {
            lock (s_sync)
            {
                if (Eto.Platform.Instance != null) return;
                var platform = new HeadlessEtoPlatform();
                Eto.Platform.Initialize(platform);
                if (Eto.Forms.Application.Instance == null) new Eto.Forms.Application(platform);
                // InvokeOnUiThread runs on the calling thread (see RhinoApp): no thread check on UI objects.
                Eto.Forms.Application.Instance.UIThreadCheckMode = Eto.Forms.UIThreadCheckMode.None;
            }
        }

        /// <summary>The host's main window (an Eto form on the headless platform).</summary>
        public static Eto.Forms.Window MainWindow
        {
            get
            {
                Initialize();
                lock (s_sync) return s_mainWindow ?? (s_mainWindow = new Eto.Forms.Form { Title = "Host" });
            }
        }
    }

    public static class EtoExtensions
    {
        /// <summary>Applies the host's look to a control; the headless host has no styles, so only the control's style
        /// name is set.</summary>
        public static void UseRhinoStyle(this Eto.Forms.Control control)
        {
            if (control != null) control.Style = "rhino";
        }
    }

    /// <summary>The host's drawing helpers (the built plug-in files use none of them).</summary>
    public static class DrawingUtilities { }
}
