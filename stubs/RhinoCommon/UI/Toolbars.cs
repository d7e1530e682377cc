// Stand-in for the host's toolbar files (Rhino.UI.ToolbarFileCollection, ToolbarFile): the toolbar files the host has
// open, by name and path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rhino.UI
{
    public class ToolbarFile
    {
        readonly ToolbarFileCollection _owner;
        internal ToolbarFile(ToolbarFileCollection owner, string path) { _owner = owner; Path = path; Name = System.IO.Path.GetFileNameWithoutExtension(path); }
        public string Name { get; }
        public string Path { get; }
        public bool Close(bool prompt) => _owner.Remove(this);
    }

    public class ToolbarFileCollection : IEnumerable<ToolbarFile>
    {
        readonly List<ToolbarFile> _files = new List<ToolbarFile>();

        public int Count => _files.Count;

        public ToolbarFile FindByPath(string path) =>
            _files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

        /// <summary>Opens a toolbar file that exists on disk; returns it (or the one already open).</summary>
        public ToolbarFile Open(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var f = FindByPath(path);
            if (f == null) _files.Add(f = new ToolbarFile(this, path));
            return f;
        }

        internal bool Remove(ToolbarFile f) => _files.Remove(f);

        public IEnumerator<ToolbarFile> GetEnumerator() => _files.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
