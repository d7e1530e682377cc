// Stand-in for the host's document file (what the host writes when it saves a model): the stand-in's own
// binary form, written by RhinoDoc.Write3dmFile and read by RhinoDoc.Open. It holds notes, strings, layers,
// materials, objects with attributes (custom mesh objects as plain meshes), instance definitions, named
// views, the render settings' user dictionary, the render contents (materials, textures, environments: type, id,
// name, fields, children) and one chunk per plug-in that wrote document data. Read merges into a document
// (RhinoDoc.Import) when asked: layers and materials are appended, the document's own settings stay.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;

namespace Rhino
{
  internal static class DocumentFile
  {
    const string Magic = "stand-in model 1";

    public static bool Write(RhinoDoc doc, string path, FileWriteOptions options)
    {
      using (var fs = File.Create(path))
      using (var w = new BinaryWriter(fs))
      {
        w.Write(Magic);
        w.Write(doc.Notes ?? string.Empty);
        w.Write((int)doc.ModelUnitSystem);
        w.Write(doc.Strings.Count);
        for (int i = 0; i < doc.Strings.Count; i++) { w.Write(doc.Strings.GetKey(i)); w.Write(doc.Strings.GetValue(i)); }

        w.Write(doc.Layers.Count);
        foreach (var l in doc.Layers)
        {
          WriteGuid(w, l.Id); w.Write(l.Name ?? ""); w.Write(l.Color.ToArgb()); w.Write(l.IsVisible); w.Write(l.IsLocked);
          WriteGuid(w, l.ParentLayerId); w.Write(l.RenderMaterialIndex);
        }
        w.Write(doc.Layers.CurrentLayerIndex);

        w.Write(doc.Materials.Count);
        foreach (var m in doc.Materials)
        {
          WriteGuid(w, m.Id); w.Write(m.Name ?? "");
          foreach (var c in new[] { m.DiffuseColor, m.AmbientColor, m.EmissionColor, m.SpecularColor, m.ReflectionColor, m.TransparentColor }) w.Write(c.ToArgb());
          foreach (var d in new[] { m.Shine, m.Transparency, m.Reflectivity, m.IndexOfRefraction, m.FresnelIndexOfRefraction, m.ReflectionGlossiness, m.RefractionGlossiness }) w.Write(d);
          w.Write(m.FresnelReflections);
          w.Write(m.GetBitmapTexture()?.FileName ?? ""); w.Write(m.GetTransparencyTexture()?.FileName ?? "");
          WriteGuid(w, m.RenderMaterialInstanceId);
        }

        var defs = doc.InstanceDefinitions.ToList();
        w.Write(defs.Count);
        foreach (var d in defs)
        {
          WriteGuid(w, d.Id); w.Write(d.Name ?? ""); w.Write(d.Description ?? "");
          WriteDict(w, d.UserDictionary);
          WriteObjects(w, d.GetObjects());
        }

        var objects = doc.Objects.Where(o => !options.WriteSelectedObjectsOnly || o.IsSelected(false) != 0).ToList();
        WriteObjects(w, objects);

        var named = doc.NamedViews.ToList();
        w.Write(named.Count);
        foreach (var v in named) { w.Write(v.Name ?? ""); w.Write(v.WallpaperFilename ?? ""); WriteViewport(w, v.Viewport); }

        WriteDict(w, doc.RenderSettings?.UserDictionary ?? new ArchivableDictionary());

        var contents = doc.RenderMaterials.Cast<RenderContent>().Concat(doc.RenderTextures).Concat(doc.RenderEnvironments).ToList();
        w.Write(contents.Count);
        foreach (var c in contents) WriteContent(w, c);

        var chunks = new List<(Guid, byte[])>();
        foreach (var p in PlugIn.LoadedPlugIns)
        {
          if (!options.WriteUserData || !p.CallShouldWrite(options)) continue; // no user data: no plug-in chunks
          using (var ms = new MemoryStream())
          {
            using (var cw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
              p.CallWrite(doc, new BinaryArchiveWriter(cw), options);
            chunks.Add((p.Id, ms.ToArray()));
          }
        }
        w.Write(chunks.Count);
        foreach (var (id, bytes) in chunks) { WriteGuid(w, id); w.Write(bytes.Length); w.Write(bytes); }
      }
      return true;
    }

    public static bool Read(RhinoDoc doc, string path, bool merge = false)
    {
      using (var fs = File.OpenRead(path))
      using (var r = new BinaryReader(fs))
      {
        if (r.ReadString() != Magic) return false;
        var notes = r.ReadString();
        var units = (UnitSystem)r.ReadInt32();
        if (!merge) { doc.Notes = notes; doc.ModelUnitSystem = units; }
        int ns = r.ReadInt32();
        for (int i = 0; i < ns; i++) doc.Strings.SetString(r.ReadString(), r.ReadString());

        int nl = r.ReadInt32();
        var layerMap = new List<int>();
        for (int i = 0; i < nl; i++)
        {
          var l = new Layer { Id = ReadGuid(r), Name = r.ReadString(), Color = Color.FromArgb(r.ReadInt32()), IsVisible = r.ReadBoolean(), IsLocked = r.ReadBoolean(), ParentLayerId = ReadGuid(r), RenderMaterialIndex = r.ReadInt32() };
          if (i == 0 && doc.Layers.Count > 0 && !merge)
          {
            var first = doc.Layers[0];
            first.Id = l.Id;
            doc.Layers.Modify(l, 0, true);
            layerMap.Add(0);
          }
          else layerMap.Add(doc.Layers.Add(l));
        }
        int current = r.ReadInt32();
        if (!merge) doc.Layers.CurrentLayerIndex = current;

        int nm = r.ReadInt32();
        var materialMap = new List<int>();
        for (int i = 0; i < nm; i++)
        {
          var m = new Material { Id = ReadGuid(r), Name = r.ReadString() };
          m.DiffuseColor = Color.FromArgb(r.ReadInt32()); m.AmbientColor = Color.FromArgb(r.ReadInt32()); m.EmissionColor = Color.FromArgb(r.ReadInt32());
          m.SpecularColor = Color.FromArgb(r.ReadInt32()); m.ReflectionColor = Color.FromArgb(r.ReadInt32()); m.TransparentColor = Color.FromArgb(r.ReadInt32());
          m.Shine = r.ReadDouble(); m.Transparency = r.ReadDouble(); m.Reflectivity = r.ReadDouble(); m.IndexOfRefraction = r.ReadDouble();
          m.FresnelIndexOfRefraction = r.ReadDouble(); m.ReflectionGlossiness = r.ReadDouble(); m.RefractionGlossiness = r.ReadDouble();
          m.FresnelReflections = r.ReadBoolean();
          var bt = r.ReadString(); if (bt.Length > 0) m.SetBitmapTexture(bt);
          var tt = r.ReadString(); if (tt.Length > 0) m.SetTransparencyTexture(tt);
          m.RenderMaterialInstanceId = ReadGuid(r);
          materialMap.Add(doc.Materials.Add(m));
        }

        int nd = r.ReadInt32();
        for (int i = 0; i < nd; i++)
        {
          var id = ReadGuid(r); var name = r.ReadString(); var desc = r.ReadString();
          var dict = ReadDict(r);
          var objs = ReadObjects(r);
          int index = doc.InstanceDefinitions.Add(name, desc, Point3d.Origin, objs.Select(o => o.geometry), objs.Select(o => o.attributes));
          var def = doc.InstanceDefinitions[index];
          def.Id = id;
          foreach (var kv in dict) SetAny(def.UserDictionary, kv.Key, kv.Value);
        }

        foreach (var (g, a) in ReadObjects(r))
        {
          if (a.LayerIndex >= 0 && a.LayerIndex < layerMap.Count) a.LayerIndex = layerMap[a.LayerIndex];
          if (a.MaterialIndex >= 0 && a.MaterialIndex < materialMap.Count) a.MaterialIndex = materialMap[a.MaterialIndex];
          if (g is Light light) doc.Lights.Add(light, a);
          else if (g is InstanceReferenceGeometry ir)
          {
            var def = doc.InstanceDefinitions.FindId(ir.ParentIdefId);
            if (def != null) doc.Objects.AddInstanceObject(def.Index, ir.Xform, a);
          }
          else doc.Objects.Add(g, a);
        }

        int nv = r.ReadInt32();
        for (int i = 0; i < nv; i++)
        {
          var name = r.ReadString(); var wallpaper = r.ReadString();
          doc.NamedViews.Add(new ViewInfo(name, ReadViewport(r)) { WallpaperFilename = wallpaper });
        }

        var rsDict = ReadDict(r);
        if (doc.RenderSettings != null && !merge) foreach (var kv in rsDict) SetAny(doc.RenderSettings.UserDictionary, kv.Key, kv.Value);

        // A merge makes the contents before the plug-ins read their data (they see what the merge brings); an open
        // makes them after (a plug-in sets up its document data first).
        var contents = new List<Func<RenderContent>>();
        int ncontents = r.ReadInt32();
        for (int i = 0; i < ncontents; i++) contents.Add(ReadContent(r));
        void AddContents() { foreach (var make in contents) { var c = make(); if (c != null) RenderContent.AddToDocument(c, doc); } }
        if (merge) AddContents();

        int nc = r.ReadInt32();
        var readOptions = new FileReadOptions { OpenMode = !merge, ImportMode = merge };
        for (int i = 0; i < nc; i++)
        {
          var id = ReadGuid(r);
          var bytes = r.ReadBytes(r.ReadInt32());
          var p = PlugIn.Find(id);
          if (p == null) continue; // the plug-in's data stays unread, as a host without that plug-in does
          using (var ms = new MemoryStream(bytes))
          using (var cr = new BinaryReader(ms))
            p.CallRead(doc, new BinaryArchiveReader(cr), readOptions);
        }
        if (!merge) AddContents();
      }
      return true;
    }

    static void WriteContent(BinaryWriter w, RenderContent c)
    {
      WriteGuid(w, c.TypeId); WriteGuid(w, c.Id); w.Write(c.Name ?? "");
      var fields = new ArchivableDictionary();
      foreach (var f in c.Fields) fields[f.Name] = f.Value;
      WriteDict(w, fields);
      var children = new List<RenderContent>();
      for (var ch = c.FirstChild; ch != null; ch = ch.NextSibling) children.Add(ch);
      w.Write(children.Count);
      foreach (var ch in children) { w.Write(ch.ChildSlotName); WriteContent(w, ch); }
    }
    // Reads a content; the returned function makes it (null for a type no loaded plug-in registers).
    static Func<RenderContent> ReadContent(BinaryReader r)
    {
      var type = ReadGuid(r); var id = ReadGuid(r); var name = r.ReadString();
      var fields = ReadDict(r);
      var children = new List<(string slot, Func<RenderContent> make)>();
      int n = r.ReadInt32();
      for (int i = 0; i < n; i++) children.Add((r.ReadString(), ReadContent(r)));
      return () =>
      {
        var c = RenderContent.NewFromType(type);
        if (c == null) return null;
        c.Id = id; c.Name = name;
        foreach (var kv in fields) c.Fields.SetValue(kv.Key, kv.Value);
        foreach (var (slot, make) in children) { var ch = make(); if (ch != null) c.SetChild(ch, slot); }
        return c;
      };
    }

    static void SetAny(ArchivableDictionary d, string key, object value) => d[key] = value;

    static void WriteGuid(BinaryWriter w, Guid g) => w.Write(g.ToByteArray());
    static Guid ReadGuid(BinaryReader r) => new Guid(r.ReadBytes(16));
    static void WriteDict(BinaryWriter w, ArchivableDictionary d) => new BinaryArchiveWriter(w).WriteDictionary(d);
    static ArchivableDictionary ReadDict(BinaryReader r) => new BinaryArchiveReader(r).ReadDictionary();
    static void WritePoint(BinaryWriter w, Point3d p) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
    static Point3d ReadPoint(BinaryReader r) => new Point3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
    static void WriteVector(BinaryWriter w, Vector3d p) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
    static Vector3d ReadVector(BinaryReader r) => new Vector3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

    static void WriteViewport(BinaryWriter w, ViewportInfo v)
    {
      WriteGuid(w, v.Id); w.Write(v.IsPerspectiveProjection); w.Write(v.IsTwoPointPerspectiveProjection);
      WritePoint(w, v.CameraLocation); WritePoint(w, v.TargetPoint); WriteVector(w, v.CameraUp); w.Write(v.Camera35mmLensLength);
      w.Write(v.ScreenPort.Width); w.Write(v.ScreenPort.Height);
      WriteDict(w, v.UserDictionary);
    }
    static ViewportInfo ReadViewport(BinaryReader r)
    {
      var v = new ViewportInfo
      {
        Id = ReadGuid(r), IsPerspectiveProjection = r.ReadBoolean(), IsTwoPointPerspectiveProjection = r.ReadBoolean(),
        CameraLocation = ReadPoint(r), TargetPoint = ReadPoint(r), CameraUp = ReadVector(r), Camera35mmLensLength = r.ReadDouble(),
      };
      v.ScreenPort = new Rectangle(0, 0, r.ReadInt32(), r.ReadInt32());
      foreach (var kv in ReadDict(r)) SetAny(v.UserDictionary, kv.Key, kv.Value);
      return v;
    }

    static void WriteAttributes(BinaryWriter w, ObjectAttributes a)
    {
      WriteGuid(w, a.ObjectId); w.Write(a.Name ?? ""); w.Write(a.LayerIndex); w.Write((int)a.MaterialSource); w.Write(a.MaterialIndex);
      w.Write((int)a.ColorSource); w.Write(a.ObjectColor.ToArgb()); w.Write(a.CastsShadows); w.Write(a.ReceivesShadows);
      w.Write((int)(a.Mode == ObjectMode.InstanceDefinitionObject ? ObjectMode.Normal : a.Mode)); w.Write(a.Visible);
      var us = a.GetUserStrings();
      w.Write(us.Count);
      foreach (string k in us.AllKeys) { w.Write(k); w.Write(us[k] ?? ""); }
      WriteDict(w, a.UserDictionary);
    }
    static ObjectAttributes ReadAttributes(BinaryReader r)
    {
      var a = new ObjectAttributes
      {
        ObjectId = ReadGuid(r), Name = r.ReadString(), LayerIndex = r.ReadInt32(), MaterialSource = (ObjectMaterialSource)r.ReadInt32(),
        MaterialIndex = r.ReadInt32(), ColorSource = (ObjectColorSource)r.ReadInt32(), ObjectColor = Color.FromArgb(r.ReadInt32()),
        CastsShadows = r.ReadBoolean(), ReceivesShadows = r.ReadBoolean(), Mode = (ObjectMode)r.ReadInt32(), Visible = r.ReadBoolean(),
      };
      int n = r.ReadInt32();
      for (int i = 0; i < n; i++) a.SetUserString(r.ReadString(), r.ReadString());
      foreach (var kv in ReadDict(r)) SetAny(a.UserDictionary, kv.Key, kv.Value);
      return a;
    }

    static void WriteObjects(BinaryWriter w, IList<RhinoObject> objects)
    {
      var list = objects.Select(o => (o, g: o is CustomMeshObject c ? (GeometryBase)c.GetMeshes(MeshType.Render).FirstOrDefault() : o.Geometry))
        .Where(x => x.g != null).ToList();
      w.Write(list.Count);
      foreach (var (o, g) in list)
      {
        WriteAttributes(w, o.Attributes);
        WriteDict(w, g.UserDictionary);
        var us = g.GetUserStrings();
        w.Write(us.Count);
        foreach (string k in us.AllKeys) { w.Write(k); w.Write(us[k] ?? ""); }
        switch (g)
        {
          case Mesh m:
            w.Write("mesh");
            w.Write(m.V.Count); foreach (var p in m.V) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
            w.Write(m.N.Count); foreach (var p in m.N) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
            w.Write(m.T.Count); foreach (var p in m.T) { w.Write(p.X); w.Write(p.Y); }
            w.Write(m.F.Count); foreach (var f in m.F) { w.Write(f.A); w.Write(f.B); w.Write(f.C); w.Write(f.D); }
            break;
          // Only the corner points and face loops of a brep are stored, so a brep read back is
          // rebuilt from those alone, whereas a real 3dm file keeps a brep's full surfaces, trim
          // curves and topology.
          case Brep b:
            w.Write("brep");
            w.Write(b.CornerPoints.Count); foreach (var p in b.CornerPoints) WritePoint(w, p);
            w.Write(b.FaceLoopIndices.Count);
            foreach (var loop in b.FaceLoopIndices) { w.Write(loop.Length); foreach (var i in loop) w.Write(i); }
            break;
          case Light l:
            w.Write("light");
            WriteGuid(w, l.Id); w.Write(l.Name ?? ""); w.Write(l.IsEnabled); w.Write((int)l.LightStyle);
            WritePoint(w, l.Location); WriteVector(w, l.Direction); WriteVector(w, l.PerpendicularDirection);
            WriteVector(w, l.Width); WriteVector(w, l.Length); w.Write(l.Intensity); w.Write(l.SpotAngleRadians);
            w.Write(l.HotSpot); w.Write(l.Diffuse.ToArgb()); WriteVector(w, l.AttenuationVector);
            break;
          case PointCloud pc:
            w.Write("pointcloud");
            w.Write(pc.Count); foreach (var p in pc.GetPoints()) WritePoint(w, p);
            break;
          case InstanceReferenceGeometry ir:
            w.Write("instance");
            WriteGuid(w, ir.ParentIdefId);
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) w.Write(ir.Xform[i, j]);
            break;
          // Geometry of any other type is written with only its attributes, user data and this
          // tag, and the reader drops it at the null check, so such objects vanish on a round
          // trip, whereas a real 3dm file keeps them.
          default:
            w.Write("none");
            break;
        }
      }
    }

    static List<(GeometryBase geometry, ObjectAttributes attributes)> ReadObjects(BinaryReader r)
    {
      var res = new List<(GeometryBase, ObjectAttributes)>();
      int n = r.ReadInt32();
      for (int k = 0; k < n; k++)
      {
        var a = ReadAttributes(r);
        var gd = ReadDict(r);
        int nus = r.ReadInt32();
        var us = new List<(string, string)>();
        for (int i = 0; i < nus; i++) us.Add((r.ReadString(), r.ReadString()));
        GeometryBase g = null;
        switch (r.ReadString())
        {
          case "mesh":
          {
            var m = new Mesh();
            int c = r.ReadInt32(); for (int i = 0; i < c; i++) m.V.Add(new Point3f(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
            c = r.ReadInt32(); for (int i = 0; i < c; i++) m.N.Add(new Vector3f(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
            c = r.ReadInt32(); for (int i = 0; i < c; i++) m.T.Add(new Point2f(r.ReadSingle(), r.ReadSingle()));
            c = r.ReadInt32(); for (int i = 0; i < c; i++) m.F.Add(new MeshFace(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
            g = m;
            break;
          }
          case "brep":
          {
            var pts = new List<Point3d>(); int c = r.ReadInt32(); for (int i = 0; i < c; i++) pts.Add(ReadPoint(r));
            var loops = new List<int[]>(); c = r.ReadInt32();
            for (int i = 0; i < c; i++) { var loop = new int[r.ReadInt32()]; for (int j = 0; j < loop.Length; j++) loop[j] = r.ReadInt32(); loops.Add(loop); }
            g = new Brep(pts, loops);
            break;
          }
          case "light":
            g = new Light
            {
              Id = ReadGuid(r), Name = r.ReadString(), IsEnabled = r.ReadBoolean(), LightStyle = (LightStyle)r.ReadInt32(),
              Location = ReadPoint(r), Direction = ReadVector(r), PerpendicularDirection = ReadVector(r), Width = ReadVector(r),
              Length = ReadVector(r), Intensity = r.ReadDouble(), SpotAngleRadians = r.ReadDouble(), HotSpot = r.ReadDouble(),
              Diffuse = Color.FromArgb(r.ReadInt32()), AttenuationVector = ReadVector(r),
            };
            break;
          case "pointcloud":
          {
            var pc = new PointCloud(); int c = r.ReadInt32(); for (int i = 0; i < c; i++) pc.Add(ReadPoint(r));
            g = pc;
            break;
          }
          case "instance":
          {
            var id = ReadGuid(r); var t = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) t[i, j] = r.ReadDouble();
            g = new InstanceReferenceGeometry(id, t);
            break;
          }
        }
        if (g == null) continue;
        foreach (var kv in gd) SetAny(g.UserDictionary, kv.Key, kv.Value);
        foreach (var (key, value) in us) g.SetUserString(key, value);
        res.Add((g, a));
      }
      return res;
    }
  }
}
