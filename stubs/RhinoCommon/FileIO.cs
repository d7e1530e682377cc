// Stand-in for the host's file layer (Rhino.FileIO): the common component table, file read/write options,
// and the binary archive through which plug-ins write and read their document data (a BinaryWriter /
// BinaryReader over the document file's stream).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Collections;
using Rhino.DocObjects;

namespace Rhino.FileIO
{
  public class CommonComponentTable<T> : IEnumerable<T> where T : ModelComponent
  {
    internal readonly List<T> Items = new List<T>();
    internal CommonComponentTable() { }
    public int Count => Items.Count;
    public T FindId(Guid id) => id == Guid.Empty ? null : Items.FirstOrDefault(x => x.Id == id);
    public T FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;
    internal int AddItem(T item)
    {
      if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
      item.Index = Items.Count;
      Items.Add(item);
      return item.Index;
    }
    public virtual IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class FileWriteOptions
  {
    public FileWriteOptions() { }
    public bool WriteSelectedObjectsOnly { get; set; }
    public bool IncludeRenderMeshes { get; set; } = true;
    public bool IncludePreviewImage { get; set; }
    public bool WriteUserData { get; set; } = true;
    public int FileVersion { get; set; } = 8;
    public bool SuppressDialogBoxes { get; set; } = true;
  }

  public class FileReadOptions
  {
    public FileReadOptions() { }
    public bool NewMode { get; set; }
    public bool OpenMode { get; set; }
    public bool InsertMode { get; set; }
    public bool ImportMode { get; set; }
    public bool ImportReferenceMode { get; set; }
    public bool BatchMode { get; set; } = true;
  }

  public class BinaryArchiveWriter
  {
    readonly BinaryWriter _w;
    internal BinaryArchiveWriter(BinaryWriter writer) { _w = writer; }
    public void Write3dmChunkVersion(int major, int minor) { _w.Write(major); _w.Write(minor); }
    public void WriteInt(int value) => _w.Write(value);
    public void WriteDouble(double value) => _w.Write(value);
    public void WriteBool(bool value) => _w.Write(value);
    public void WriteString(string value) => _w.Write(value ?? string.Empty);
    public void WriteGuid(Guid value) => _w.Write(value.ToByteArray());
    public void WriteByteArray(byte[] value)
    {
      value = value ?? new byte[0];
      _w.Write(value.Length);
      _w.Write(value);
    }
    public void WriteDictionary(ArchivableDictionary dictionary) => (dictionary ?? new ArchivableDictionary()).Write(_w);
  }

  public class BinaryArchiveReader
  {
    readonly BinaryReader _r;
    internal BinaryArchiveReader(BinaryReader reader) { _r = reader; }
    public bool ReadErrorOccured { get; private set; }
    /// <summary>
    /// A failed read sets ReadErrorOccured and then rethrows the stream's own exception.
    /// RhinoCommon reports failed reads with its BinaryArchiveException instead.
    /// </summary>
    T Guard<T>(Func<T> read)
    {
      try { return read(); }
      catch (Exception ex) when (ex is EndOfStreamException || ex is IOException || ex is InvalidDataException)
      {
        ReadErrorOccured = true;
        throw;
      }
    }
    public void Read3dmChunkVersion(out int major, out int minor)
    {
      major = Guard(_r.ReadInt32);
      minor = Guard(_r.ReadInt32);
    }
    public int ReadInt() => Guard(_r.ReadInt32);
    public double ReadDouble() => Guard(_r.ReadDouble);
    public bool ReadBool() => Guard(_r.ReadBoolean);
    public string ReadString() => Guard(_r.ReadString);
    public Guid ReadGuid() => new Guid(Guard(() => _r.ReadBytes(16)));
    public byte[] ReadByteArray() => Guard(() => _r.ReadBytes(_r.ReadInt32()));
    public ArchivableDictionary ReadDictionary() => Guard(() => ArchivableDictionary.Read(_r));
  }
}
