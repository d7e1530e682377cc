/*
 * Declares the internal interfaces shared by the Bella editors: change-queue owners that can pause
 * and resume rendering, content definitions that add custom controls to a content editor, and the
 * editor surface with its header, input and control methods. The file also covers node selection,
 * gamma lookup, object property pages and render settings pages. Several of them take changes
 * through an ApplyChangeToModel method with a bella.Input, a value and a commit flag that defaults
 * to true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Eto.Forms;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.Render.DataSources;
using static bella_rhino.UI;

namespace bella_rhino
{
    interface IChangeQueueOwner
    {
        void QueueChanged();

        void PauseRender();
        void ResumeRender();
    }

    interface IContent
    {
        bella.Node Prototype { get; }
        string NodeType { get; }
        Type ContentType { get; }
        List<string> Excludes { get; }

        void PrependCustomUI(IContentUI ui);
        void AppendCustomUI(IContentUI ui);
        void AppendChannelUI(IContentUI ui);
        void UpdateCustomUI(IContentUI ui);
    }

    interface IContentUI
    {
        string NodeType { get; }
        List<RenderContent> Selection(bool forWrite);
        bool SetSelection(RenderContentCollection collection);

        /// <summary>
        /// The target content defaults to null and commit defaults to true, so callers can pass
        /// only the input and value.
        /// </summary>
        void ApplyChangeToModel(bella.Input input, object value, RenderContent rc = null, bool commit = true);
        void SetLinkDisabled(bella.Input input, bool disabled);
        bool IsLinkDisabled(bella.Input input, List<RenderContent> selection);

        List<string> Excludes { get; }

        ReadOnlyDictionary<string, List<AttrUI>> AttrUIs { get; }
        List<string> HeaderNames { get; }
        void AddHeader(string text, bool expanded, Action onDelete);
        void HideHeader(string text);
        void ShowHeader(string text);
        void AddInputUI(bella.Input input);
        void PrependCustomUI(string name, Eto.Forms.Control ctrl);
        void AppendCustomUI(string name, Eto.Forms.Control ctrl);
        Control GetCustomUI(string name);
        void AddNewElemButton(string key);
        void AddSeparator();
        void AddFinalStretch();
    }

    interface ICustomUI
    {
        bool SelectNode(bella.Node node);
        bool SelectNode(string id);
    }

    interface IGammaSource
    {
        float CurrentGamma();
    }

    interface IObjPropsPage
    {
        void RemakeSection(bool sectionBeingDisposed);
        /// <summary>
        /// The same kind of change entry as on the content editor, but with no target content
        /// argument.
        /// </summary>
        void ApplyChangeToModel(bella.Input input, object value, bool commit = true);
    }

    interface IRenderSettingsUI
    {
        RhinoSettings RhinoSettings(bool forWrite);

        /// <summary>
        /// The settings target defaults to null, so callers can omit it along with commit.
        /// </summary>
        void ApplyChangeToModel(bella.Input input, object value, RhinoSettings data = null, bool commit = true);
    }
}
