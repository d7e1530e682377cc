// Stand-in for the host's archivable dictionary (Rhino.Collections.ArchivableDictionary): a string-keyed
// dictionary of typed values that the document archive writes and reads back (see Write/Read).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Collections
{
  public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
  {
    readonly Dictionary<string, object> _d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public ArchivableDictionary() { }

    public int Count => _d.Count;
    public string[] Keys => _d.Keys.ToArray();
    public object[] Values => _d.Values.ToArray();
    public string Name { get; set; } = "";
    public object this[string key] { get => _d.TryGetValue(key, out var v) ? v : null; set => SetObject(key, value); }

    public bool ContainsKey(string key) => _d.ContainsKey(key);
    public bool Remove(string key) => _d.Remove(key);
    public void Clear() => _d.Clear();

    bool SetObject(string key, object value)
    {
      if (key == null) return false;
      _d[key] = value;
      return true;
    }

    public bool Set(string key, string value) => SetObject(key, value);
    public bool Set(string key, bool value) => SetObject(key, value);
    public bool Set(string key, int value) => SetObject(key, value);
    public bool Set(string key, uint value) => SetObject(key, value);
    public bool Set(string key, long value) => SetObject(key, value);
    public bool Set(string key, float value) => SetObject(key, value);
    public bool Set(string key, double value) => SetObject(key, value);
    public bool Set(string key, Guid value) => SetObject(key, value);
    public bool Set(string key, DateTime value) => SetObject(key, value);
    public bool Set(string key, Color value) => SetObject(key, value);
    public bool Set(string key, byte[] value) => SetObject(key, value);
    public bool Set(string key, Point2d value) => SetObject(key, value);
    public bool Set(string key, Vector2d value) => SetObject(key, value);
    public bool Set(string key, Point3d value) => SetObject(key, value);
    public bool Set(string key, Vector3d value) => SetObject(key, value);
    public bool Set(string key, Point4d value) => SetObject(key, value);
    public bool Set(string key, Transform value) => SetObject(key, value);
    public bool Set(string key, ArchivableDictionary value) => SetObject(key, value);

    public bool TryGetValue(string key, out object value) => _d.TryGetValue(key, out value);

    bool TryGet<T>(string key, out T value)
    {
      if (_d.TryGetValue(key, out var v) && v is T t) { value = t; return true; }
      value = default;
      return false;
    }
    public bool TryGetString(string key, out string value) => TryGet(key, out value);
    public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
    public bool TryGetInteger(string key, out int value) => TryGet(key, out value);
    public bool TryGetDouble(string key, out double value)
    {
      if (TryGet(key, out value)) return true;
      if (TryGet(key, out float f)) { value = f; return true; }
      return false;
    }
    public bool TryGetGuid(string key, out Guid value) => TryGet(key, out value);
    public bool TryGetPoint3d(string key, out Point3d value) => TryGet(key, out value);
    public bool TryGetVector3d(string key, out Vector3d value) => TryGet(key, out value);
    public bool TryGetDictionary(string key, out ArchivableDictionary value) => TryGet(key, out value);

    public ArchivableDictionary GetDictionary(string key) => TryGetDictionary(key, out var d) ? d : null;
    public ArchivableDictionary GetDictionary(string key, ArchivableDictionary defaultValue) => TryGetDictionary(key, out var d) ? d : defaultValue;
    public string GetString(string key, string defaultValue) => TryGetString(key, out var s) ? s : defaultValue;
    public bool GetBool(string key, bool defaultValue) => TryGetBool(key, out var b) ? b : defaultValue;
    public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out var i) ? i : defaultValue;
    public double GetDouble(string key, double defaultValue) => TryGetDouble(key, out var d) ? d : defaultValue;

    public ArchivableDictionary Clone()
    {
      var c = new ArchivableDictionary { Name = Name };
      foreach (var kv in _d) c._d[kv.Key] = kv.Value is ArchivableDictionary sub ? sub.Clone() : kv.Value is byte[] b ? (byte[])b.Clone() : kv.Value;
      return c;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _d.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // ---- archive form: count, then (key, type tag, value) per entry ----

    internal void Write(BinaryWriter w)
    {
      // This tagged layout (name, count, then key, type tag and value for each entry) written with
      // a .NET BinaryWriter belongs to the stub alone. The host archives dictionaries through its
      // own BinaryArchiveWriter and file format, so bytes written here cannot be read by the host.
      w.Write(Name ?? "");
      w.Write(_d.Count);
      foreach (var kv in _d)
      {
        w.Write(kv.Key);
        WriteValue(w, kv.Value);
      }
    }

    internal static ArchivableDictionary Read(BinaryReader r)
    {
      var d = new ArchivableDictionary { Name = r.ReadString() };
      int n = r.ReadInt32();
      for (int i = 0; i < n; i++)
      {
        string key = r.ReadString();
        d._d[key] = ReadValue(r);
      }
      return d;
    }

    static void WriteValue(BinaryWriter w, object v)
    {
      switch (v)
      {
        case null: w.Write("null"); break;
        case string s: w.Write("string"); w.Write(s); break;
        case bool b: w.Write("bool"); w.Write(b); break;
        case int i: w.Write("int"); w.Write(i); break;
        case uint u: w.Write("uint"); w.Write(u); break;
        case long l: w.Write("long"); w.Write(l); break;
        case float f: w.Write("float"); w.Write(f); break;
        case double d: w.Write("double"); w.Write(d); break;
        case Guid g: w.Write("guid"); w.Write(g.ToByteArray()); break;
        case DateTime t: w.Write("datetime"); w.Write(t.ToBinary()); break;
        case Color c: w.Write("color"); w.Write(c.ToArgb()); break;
        case Rhino.Display.Color4f c: w.Write("color4f"); w.Write(c.R); w.Write(c.G); w.Write(c.B); w.Write(c.A); break;
        case byte[] bytes: w.Write("bytes"); w.Write(bytes.Length); w.Write(bytes); break;
        case Point2d p: w.Write("point2d"); w.Write(p.X); w.Write(p.Y); break;
        case Vector2d p: w.Write("vector2d"); w.Write(p.X); w.Write(p.Y); break;
        case Point3d p: w.Write("point3d"); w.Write(p.X); w.Write(p.Y); w.Write(p.Z); break;
        case Vector3d p: w.Write("vector3d"); w.Write(p.X); w.Write(p.Y); w.Write(p.Z); break;
        case Point4d p: w.Write("point4d"); w.Write(p.X); w.Write(p.Y); w.Write(p.Z); w.Write(p.W); break;
        case Transform t:
          w.Write("transform");
          for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) w.Write(t[i, j]);
          break;
        case ArchivableDictionary sub: w.Write("dictionary"); sub.Write(w); break;
        default: throw new NotSupportedException("ArchivableDictionary cannot archive a " + v.GetType().FullName);
      }
    }

    static object ReadValue(BinaryReader r)
    {
      string tag = r.ReadString();
      switch (tag)
      {
        case "null": return null;
        case "string": return r.ReadString();
        case "bool": return r.ReadBoolean();
        case "int": return r.ReadInt32();
        case "uint": return r.ReadUInt32();
        case "long": return r.ReadInt64();
        case "float": return r.ReadSingle();
        case "double": return r.ReadDouble();
        case "guid": return new Guid(r.ReadBytes(16));
        case "datetime": return DateTime.FromBinary(r.ReadInt64());
        case "color": return Color.FromArgb(r.ReadInt32());
        case "color4f": return new Rhino.Display.Color4f(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        case "bytes": return r.ReadBytes(r.ReadInt32());
        case "point2d": return new Point2d(r.ReadDouble(), r.ReadDouble());
        case "vector2d": return new Vector2d(r.ReadDouble(), r.ReadDouble());
        case "point3d": return new Point3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        case "vector3d": return new Vector3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        case "point4d": return new Point4d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        case "transform":
          var t = new Transform();
          for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) t[i, j] = r.ReadDouble();
          return t;
        case "dictionary": return Read(r);
        default: throw new InvalidDataException("unknown value tag in archive: " + tag);
      }
    }
  }
}
