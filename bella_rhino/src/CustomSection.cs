/*
 * Base class for Rhino collapsible sections that are never hidden, can collapse, start expanded
 * and bind their Eto DataContext to the view model when it activates; the reported height comes
 * from subclasses through UpdateHeight.
 */
using Eto.Forms;
using System;

namespace bella_rhino
{
    abstract class CustomSection : Rhino.UI.Controls.EtoCollapsibleSection
    {
        public override Guid PlugInId
        {
            get { return util.PlugInId; }
        }

        /// <summary>
        /// Stays zero, so SectionHeight reports zero, until a subclass's UpdateHeight assigns it.
        /// </summary>
        protected int _totalHeight = 0;
        
        public CustomSection()
        {
            ViewModelActivated += OnViewModelActivated;
        }

        public virtual void OnViewModelActivated(object sender, EventArgs e)
        {
            DataContext = ViewModel;
        }

        public override bool Hidden
        {
            get { return false; }
        }

        public override bool Collapsible
        {
            get { return true; }
        }

        public override bool InitiallyExpanded
        {
            get { return true; }
        }

        public override int SectionHeight
        {
            get { return _totalHeight; }
        }

        public abstract void UpdateHeight();
    }
}
