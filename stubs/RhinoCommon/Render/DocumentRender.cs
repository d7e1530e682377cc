// Stand-in for the host's document render data (Rhino.Render.RenderMaterialTable, RenderTextureTable,
// RenderEnvironmentTable, ICurrentEnvironment, RenderSettings, LinearWorkflow, Sun, Skylight, RenderSourceView,
// Utilities, and Rhino.Render.DataSources.RhinoSettings): the document's render contents and settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render
{
    /// <summary>A document's top-level contents of one kind.</summary>
    public abstract class RenderContentTable<T> : IEnumerable<T> where T : RenderContent
    {
        readonly List<T> _items = new List<T>();
        protected RenderContentTable(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public int Count => _items.Count;
        public T this[int index] => _items[index];

        /// <summary>Raised when a content is added to or removed from the table.</summary>
        public event EventHandler Changed;

        public bool Add(T content)
        {
            if (content == null || _items.Contains(content)) return false;
            if (content.Parent != null) content.Parent.DeleteChild(content.ChildSlotName, RenderContent.ChangeContexts.Program);
            content.Document = Document;
            _items.Add(content);
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Remove(T content)
        {
            if (content == null || !_items.Remove(content)) return false;
            content.Document = null;
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RenderMaterialTable : RenderContentTable<RenderMaterial> { public RenderMaterialTable(RhinoDoc doc) : base(doc) { } }
    public class RenderTextureTable : RenderContentTable<RenderTexture> { public RenderTextureTable(RhinoDoc doc) : base(doc) { } }
    public class RenderEnvironmentTable : RenderContentTable<RenderEnvironment> { public RenderEnvironmentTable(RhinoDoc doc) : base(doc) { } }

    public interface ICurrentEnvironment
    {
        RenderEnvironment ForBackground { get; set; }
        RenderEnvironment ForLighting { get; set; }
        RenderEnvironment ForReflectionAndRefraction { get; set; }
    }

    /// <summary>The document's current environment for each usage.</summary>
    public class CurrentEnvironment : ICurrentEnvironment
    {
        public RenderEnvironment ForBackground { get; set; }
        public RenderEnvironment ForLighting { get; set; }
        public RenderEnvironment ForReflectionAndRefraction { get; set; }

        public RenderEnvironment Get(RenderEnvironment.Usage usage) =>
            usage == RenderEnvironment.Usage.Background ? ForBackground :
            usage == RenderEnvironment.Usage.Skylighting ? ForLighting :
            usage == RenderEnvironment.Usage.ReflectionAndRefraction ? ForReflectionAndRefraction : null;
    }

    public class LinearWorkflow
    {
        public bool PreProcessColors { get; set; }
        public bool PreProcessTextures { get; set; }
        public bool PostProcessGammaOn { get; set; }
        public float PreProcessGamma { get; set; } = 2.2f;
        public float PostProcessGamma { get; set; } = 2.2f;
    }

    public class RenderSettings : Rhino.Runtime.CommonObject
    {
        public enum RenderingSources { ActiveViewport, SpecificViewport, NamedView, SnapShot }

        public BackgroundStyle BackgroundStyle { get; set; } = BackgroundStyle.SolidColor;
        public Color BackgroundColorTop { get; set; } = Color.White;
        public Color BackgroundColorBottom { get; set; } = Color.FromArgb(160, 160, 160);
        public bool ScaleBackgroundToFit { get; set; }
        public RenderingSources RenderSource { get; set; } = RenderingSources.ActiveViewport;
        public string SpecificViewport { get; set; } = string.Empty;
        public string NamedView { get; set; } = string.Empty;
        public string Snapshot { get; set; } = string.Empty;
        public LinearWorkflow LinearWorkflow { get; set; } = new LinearWorkflow();
        public Size ImageSize { get; set; } = new Size(640, 480);
        public bool UseViewportSize { get; set; } = true;
    }

    public class Skylight
    {
        public bool Enabled { get; set; }
        public double ShadowIntensity { get; set; } = 1.0;
    }

    /// <summary>The sun: place, date and time, north; its light points from the sun's position (a plain solar-position formula).</summary>
    public class Sun
    {
        DateTime _utc = new DateTime(2020, 6, 21, 12, 0, 0, DateTimeKind.Utc);

        public bool Enabled { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>Angle of north in degrees, counter-clockwise from the world x axis.</summary>
        public double North { get; set; } = 90.0;
        public bool DaylightSaving { get; set; }
        public double TimeZone { get; set; }
        public double Intensity { get; set; } = 1.0;

        public void SetDateTime(DateTime time, DateTimeKind kind)
        {
            _utc = kind == DateTimeKind.Utc ? DateTime.SpecifyKind(time, DateTimeKind.Utc)
                : DateTime.SpecifyKind(time.AddHours(-(TimeZone + (DaylightSaving ? 1 : 0))), DateTimeKind.Utc);
        }

        public DateTime GetDateTime(DateTimeKind kind) =>
            kind == DateTimeKind.Utc ? _utc : DateTime.SpecifyKind(_utc.AddHours(TimeZone + (DaylightSaving ? 1 : 0)), kind);

        /// <summary>Altitude and azimuth (degrees, azimuth clockwise from north) for the date, time and place.</summary>
        public void GetAltitudeAzimuth(out double altitude, out double azimuth)
        {
            double rad = Math.PI / 180.0;
            int day = _utc.DayOfYear;
            double hours = _utc.TimeOfDay.TotalHours;
            double decl = -23.44 * Math.Cos(2 * Math.PI / 365.0 * (day + 10)) * rad;
            double solarTime = hours + Longitude / 15.0;
            double hourAngle = (solarTime - 12.0) * 15.0 * rad;
            double lat = Latitude * rad;
            double sinAlt = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
            double alt = Math.Asin(Math.Max(-1, Math.Min(1, sinAlt)));
            double cosAz = (Math.Sin(decl) - Math.Sin(alt) * Math.Sin(lat)) / Math.Max(1e-12, Math.Cos(alt) * Math.Cos(lat));
            double az = Math.Acos(Math.Max(-1, Math.Min(1, cosAz)));
            if (hourAngle > 0) az = 2 * Math.PI - az;
            altitude = alt / rad; azimuth = az / rad;
        }

        /// <summary>A directional light shining from the sun towards the origin.</summary>
        public Rhino.Geometry.Light Light
        {
            get
            {
                GetAltitudeAzimuth(out double alt, out double az);
                double rad = Math.PI / 180.0;
                double heading = (North - az) * rad; // world angle of the sun's horizontal direction
                var toSun = new Vector3d(Math.Cos(alt * rad) * Math.Cos(heading), Math.Cos(alt * rad) * Math.Sin(heading), Math.Sin(alt * rad));
                return new Rhino.Geometry.Light
                {
                    Name = "Sun",
                    LightStyle = LightStyle.WorldDirectional,
                    Direction = -toSun,
                    IsEnabled = Enabled,
                    Intensity = Intensity,
                };
            }
        }
    }

    /// <summary>The view a render starts from, chosen by the document's render settings.</summary>
    public class RenderSourceView : IDisposable
    {
        readonly RhinoDoc _doc;
        public RenderSourceView(RhinoDoc doc) { _doc = doc; }

        public ViewInfo GetViewInfo()
        {
            var rs = _doc?.RenderSettings;
            if (_doc == null) return null;
            switch (rs?.RenderSource ?? RenderSettings.RenderingSources.ActiveViewport)
            {
                case RenderSettings.RenderingSources.NamedView:
                    foreach (var vi in _doc.NamedViews) if (vi.Name == rs.NamedView) return vi;
                    return null;
                case RenderSettings.RenderingSources.SnapShot:
                    return null; // the stand-in keeps no snapshots
                case RenderSettings.RenderingSources.SpecificViewport:
                    foreach (var v in _doc.Views) if (v.ActiveViewport.Name == rs.SpecificViewport) return new ViewInfo(v.ActiveViewport);
                    return null;
                default:
                    var vp = _doc.Views.ActiveView?.ActiveViewport;
                    return vp == null ? null : new ViewInfo(vp);
            }
        }

        public void Dispose() { }
    }

    public static class Utilities
    {
        public enum ShowContentChooserResults { None = 0, Cancel = 1, NewFromTypeId = 2, ExistingFromId = 3, CopiedFromId = 4 }

        /// <summary>The current render engine's id; the host sets it when it makes a render plug-in current.</summary>
        public static Guid DefaultRenderPlugInId { get; set; } = Guid.Empty;

        /// <summary>The content chooser dialog; headless it answers "cancel".</summary>
        public static ShowContentChooserResults ShowContentChooser(Guid defaultType, Guid defaultInstance, RenderContentKind kinds,
            ref Guid instanceIdOut, RenderContent.ShowContentChooserFlags flags, RhinoDoc doc)
        {
            // This stub never shows a dialog and ignores every argument but the out id: it clears
            // instanceIdOut and always answers Cancel, whereas Rhino opens the content chooser and
            // returns what the user picked, with the chosen content's id.
            instanceIdOut = Guid.Empty;
            return ShowContentChooserResults.Cancel;
        }
    }
}

namespace Rhino.Render.DataSources
{
    /// <summary>The render-settings data source of the render-settings sections: reads and writes the document's settings.</summary>
    public class RhinoSettings
    {
        readonly RhinoDoc _doc;
        public RhinoSettings(RhinoDoc doc) { _doc = doc; }
        public RenderSettings GetRenderSettings() => _doc?.RenderSettings;
        public void SetRenderSettings(RenderSettings renderSettings) { if (_doc != null) _doc.RenderSettings = renderSettings; }
    }
}
