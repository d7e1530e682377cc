// Stand-in for the host's collapsible UI sections and their data (Rhino.UI.Controls.ICollapsibleSection,
// EtoCollapsibleSection, IRdkViewModel, Rhino.UI.Controls.DataSource.ProviderIds/EventArgs, Rhino.UI.LocalizeStringPair):
// a section is an Eto Panel; the host attaches it to a view model that hands out the document's render settings or the
// content selection and tells the sections when the data changed.
using System;
using System.Collections.Generic;
using Rhino.Render;
using Rhino.Render.DataSources;

namespace Rhino.UI
{
    public class LocalizeStringPair
    {
        public LocalizeStringPair(string english, string local) { English = english; Local = local; }
        public string English { get; }
        public string Local { get; }
        public override string ToString() => Local;
    }
}

namespace Rhino.UI.Controls.DataSource
{
    public static class ProviderIds
    {
        public static Guid RhinoSettings { get; } = new Guid("3A0A6F2D-3E1B-4E8C-9A5D-0C2B7E9F1001");
        public static Guid ContentSelection { get; } = new Guid("3A0A6F2D-3E1B-4E8C-9A5D-0C2B7E9F1002");
    }

    public class EventArgs : System.EventArgs
    {
        public EventArgs(Guid dataType) { DataType = dataType; }
        public Guid DataType { get; }
    }
}

namespace Rhino.UI.Controls
{
    public interface ICollapsibleSection
    {
        LocalizeStringPair Caption { get; }
        int SectionHeight { get; }
        bool Collapsible { get; }
        bool InitiallyExpanded { get; }
        bool Hidden { get; }
        Guid PlugInId { get; }
    }

    public interface IRdkViewModel
    {
        object GetData(Guid uuidDataType, bool bForWrite, bool bAutoChangeBracket = false);
        void Commit(Guid uuidDataType);
    }

    public abstract class EtoCollapsibleSection : Eto.Forms.Panel, ICollapsibleSection
    {
        static long s_serial;
        IntPtr _pointer = new IntPtr(System.Threading.Interlocked.Increment(ref s_serial));

        public abstract LocalizeStringPair Caption { get; }
        public abstract int SectionHeight { get; }
        public virtual bool Collapsible => true;
        public virtual bool InitiallyExpanded => true;
        public virtual bool Hidden => false;
        public virtual Guid PlugInId => Guid.Empty;

        public IntPtr CppPointer => _pointer;
        public IRdkViewModel ViewModel { get; private set; }

        public event EventHandler<Rhino.UI.Controls.DataSource.EventArgs> DataChanged;
        public event EventHandler ViewModelActivated;

        /// <summary>Host side: gives the section its view model, as the host does when it shows the section.</summary>
        public void Activate(IRdkViewModel viewModel)
        {
            ViewModel = viewModel;
            (viewModel as DocumentViewModel)?.Attach(this);
            ViewModelActivated?.Invoke(this, System.EventArgs.Empty);
            AttachNative(); // shown (loaded once)
        }

        internal void RaiseDataChanged(Guid dataType) => DataChanged?.Invoke(this, new Rhino.UI.Controls.DataSource.EventArgs(dataType));
    }

    /// <summary>The host's view model for one document: render settings and the content selection; Commit tells every
    /// attached section that the data changed.</summary>
    public class DocumentViewModel : IRdkViewModel
    {
        readonly List<WeakReference<EtoCollapsibleSection>> _sections = new List<WeakReference<EtoCollapsibleSection>>();

        public DocumentViewModel(RhinoDoc doc) { Document = doc; Settings = new RhinoSettings(doc); }

        public RhinoDoc Document { get; }
        public RhinoSettings Settings { get; }
        public RenderContentCollection ContentSelection { get; } = new RenderContentCollection();

        internal void Attach(EtoCollapsibleSection section) => _sections.Add(new WeakReference<EtoCollapsibleSection>(section));

        public object GetData(Guid uuidDataType, bool bForWrite, bool bAutoChangeBracket = false)
        {
            if (uuidDataType == Rhino.UI.Controls.DataSource.ProviderIds.RhinoSettings) return Settings;
            if (uuidDataType == Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection) return ContentSelection;
            return null;
        }

        public void Commit(Guid uuidDataType)
        {
            foreach (var w in _sections.ToArray())
                if (w.TryGetTarget(out var s)) s.RaiseDataChanged(uuidDataType);
        }
    }
}
