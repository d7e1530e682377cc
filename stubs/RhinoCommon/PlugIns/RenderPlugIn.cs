// Stand-in for the host's render plug-in base (Rhino.PlugIns.RenderPlugIn): the host's render, render-in-window and
// preview requests reach the plug-in's overrides through the host-side Run… methods below; the host asks it for its
// render-settings and sun sections and the features it supports.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Render;
using Rhino.UI.Controls;

namespace Rhino.PlugIns
{
    public abstract class RenderPlugIn : PlugIn
    {
        public enum PreviewRenderTypes { None = 0, Progressive = 1, Immediate = 2, Custom = 3 }

        public enum RenderFeature
        {
            Materials = 0, Environments = 1, Textures = 2, PostEffects = 3, Sun = 4, CustomRenderMeshes = 5, Decals = 6,
            GroundPlane = 7, SkyLight = 8, CustomDecalProperties = 9, LinearWorkflow = 10, Exposure = 11, ShadowOnlyGroundPlane = 12,
            RenderBlowup = 13, RenderWindow = 14, RenderInWindow = 15, RenderViewSource = 16, RenderArctic = 17,
            CustomSkylightEnvironment = 18, CustomReflectionEnvironment = 19, FocalBlur = 20, RenderChannels = 21,
        }

        static readonly List<RenderPlugIn> s_plugIns = new List<RenderPlugIn>();

        protected RenderPlugIn()
        {
            lock (s_plugIns) s_plugIns.Add(this);
        }

        /// <summary>The render plug-ins the host has created.</summary>
        public static RenderPlugIn[] RenderPlugIns { get { lock (s_plugIns) return s_plugIns.ToArray(); } }

        /// <summary>The current renderer: the render plug-in whose id is Utilities.DefaultRenderPlugInId.</summary>
        public static RenderPlugIn Current
        {
            get { lock (s_plugIns) return s_plugIns.Find(p => p.Id == Utilities.DefaultRenderPlugInId); }
        }

        /// <summary>Host side: makes this plug-in the current renderer.</summary>
        public void MakeCurrent() => Utilities.DefaultRenderPlugInId = Id;

        public bool PerferBasicContent { get; set; }

        // ---- what the plug-in implements ----
        protected abstract Result Render(RhinoDoc doc, RunMode mode, bool fastPreview);

        protected virtual Result RenderWindow(RhinoDoc doc, RunMode modes, bool fastPreview, RhinoView view, Rectangle rect, bool inWindow, bool blowup)
            => Result.Failure;

        protected virtual PreviewRenderTypes PreviewRenderType() => PreviewRenderTypes.None;

        /// <summary>The host's own preview: a plain image in the content's simulated colour, unless the plug-in set one
        /// or skipped the host's initialisation (then the host shows what the plug-in notified).</summary>
        protected virtual void CreatePreview(CreatePreviewEventArgs args)
        {
            if (args == null || args.PreviewImage != null || args.Cancel || args.InitialisationSkipped) return;
            var size = args.PreviewImageSize;
            if (size.Width <= 0 || size.Height <= 0) return;
            var color = Color.Gray;
            if (args.Content is RenderMaterial m) color = m.SimulateMaterial(true)?.DiffuseColor ?? color;
            else if (args.Content is RenderEnvironment e) color = e.SimulateEnvironment(true)?.BackgroundColor ?? color;
            var bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) g.Clear(color);
            args.PreviewImage = bmp;
        }

        public virtual void RenderSettingsCustomSections(List<ICollapsibleSection> sections) { }
        public virtual void SunCustomSections(List<ICollapsibleSection> sections) { }

        /// <summary>The host's built-in render-settings sections to show; the stand-in host has none of its own.</summary>
        protected virtual List<Guid> RenderSettingsSections() => new List<Guid>();

        protected virtual bool SupportsFeature(RenderFeature feature) => true;

        // ---- host side ----
        /// <summary>The host's Render command for this plug-in.</summary>
        public Result RunRender(RhinoDoc doc, RunMode mode, bool fastPreview) => Render(doc, mode, fastPreview);

        /// <summary>The host's render-in-window (or into a viewport rectangle) for this plug-in.</summary>
        public Result RunRenderWindow(RhinoDoc doc, RunMode mode, bool fastPreview, RhinoView view, Rectangle rect, bool inWindow, bool blowup)
            => RenderWindow(doc, mode, fastPreview, view, rect, inWindow, blowup);

        /// <summary>The host asks for a content preview; returns the preview image (the plug-in's, or the host's own).</summary>
        public Bitmap RunCreatePreview(CreatePreviewEventArgs args)
        {
            CreatePreview(args);
            return args.PreviewImage ?? args.IntermediateImage;
        }

        public PreviewRenderTypes GetPreviewRenderType() => PreviewRenderType();
        public bool HostSupportsFeature(RenderFeature feature) => SupportsFeature(feature);
        public List<Guid> GetRenderSettingsSections() => RenderSettingsSections();

        public List<ICollapsibleSection> GetRenderSettingsCustomSections()
        {
            var l = new List<ICollapsibleSection>();
            RenderSettingsCustomSections(l);
            return l;
        }

        public List<ICollapsibleSection> GetSunCustomSections()
        {
            var l = new List<ICollapsibleSection>();
            SunCustomSections(l);
            return l;
        }
    }
}
