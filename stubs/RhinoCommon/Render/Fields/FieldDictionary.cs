// Stand-in for the host's render-content fields (Rhino.Render.Fields.FieldDictionary): named, typed values with an
// optional prompt, as the plug-in adds, sets, reads and removes them.
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Render.Fields
{
    public class Field
    {
        internal Field(string name, string prompt, object value) { Name = name; Prompt = prompt; Value = value; }
        public string Name { get; }
        public string Prompt { get; }
        public object Value { get; internal set; }
    }

    public partial class FieldDictionary : IEnumerable<Field>
    {
        readonly List<Field> _fields = new List<Field>();
        internal event Action Changed;

        Field Find(string key) => _fields.Find(f => f.Name == key);

        void AddField(string key, object value, string prompt)
        {
            var f = Find(key);
            if (f != null) { f.Value = value; }
            else _fields.Add(new Field(key, prompt ?? key, value));
            Changed?.Invoke();
        }

        void SetField(string key, object value)
        {
            var f = Find(key);
            // A missing key gets a new field with the key as its prompt, unlike RhinoCommon, whose
            // Set throws InvalidOperationException for a key not in the dictionary.
            if (f == null) _fields.Add(new Field(key, key, value));
            else f.Value = value;
            Changed?.Invoke();
        }

        internal void AddObject(string key, object value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, string value) => AddField(key, value, null);
        public void Add(string key, string value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, bool value) => AddField(key, value, null);
        public void Add(string key, bool value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, int value) => AddField(key, value, null);
        public void Add(string key, int value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, float value) => AddField(key, value, null);
        public void Add(string key, float value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, double value) => AddField(key, value, null);
        public void Add(string key, double value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, Color4f value) => AddField(key, value, null);
        public void Add(string key, Color4f value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, System.Drawing.Color value) => AddField(key, new Color4f(value), null);
        public void Add(string key, System.Drawing.Color value, string prompt) => AddField(key, new Color4f(value), prompt);
        public void Add(string key, Vector2d value) => AddField(key, value, null);
        public void Add(string key, Vector2d value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, Vector3d value) => AddField(key, value, null);
        public void Add(string key, Vector3d value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, Point2d value) => AddField(key, value, null);
        public void Add(string key, Point2d value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, Point3d value) => AddField(key, value, null);
        public void Add(string key, Point3d value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, Point4d value) => AddField(key, value, null);
        public void Add(string key, Point4d value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, Guid value) => AddField(key, value, null);
        public void Add(string key, Guid value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, Transform value) => AddField(key, value, null);
        public void Add(string key, Transform value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, DateTime value) => AddField(key, value, null);
        public void Add(string key, DateTime value, string prompt) => AddField(key, value, prompt);
        public void Add(string key, byte[] value) => AddField(key, value, null);
        public void Add(string key, byte[] value, string prompt) => AddField(key, value, prompt);

        public void Set(string key, string value) => SetField(key, value);
        public void Set(string key, bool value) => SetField(key, value);
        public void Set(string key, int value) => SetField(key, value);
        public void Set(string key, float value) => SetField(key, value);
        public void Set(string key, double value) => SetField(key, value);
        public void Set(string key, Color4f value) => SetField(key, value);
        public void Set(string key, System.Drawing.Color value) => SetField(key, new Color4f(value));
        public void Set(string key, Vector2d value) => SetField(key, value);
        public void Set(string key, Vector3d value) => SetField(key, value);
        public void Set(string key, Point2d value) => SetField(key, value);
        public void Set(string key, Point3d value) => SetField(key, value);
        public void Set(string key, Point4d value) => SetField(key, value);
        public void Set(string key, Guid value) => SetField(key, value);
        public void Set(string key, Transform value) => SetField(key, value);
        public void Set(string key, DateTime value) => SetField(key, value);
        public void Set(string key, byte[] value) => SetField(key, value);

        /// <summary>Sets a field's value (adds the field when it is missing).</summary>
        public void SetValue<T>(string key, T value) => SetField(key, value is System.Drawing.Color c ? (object)new Color4f(c) : value);

        public bool ContainsField(string fieldName) => Find(fieldName) != null;

        public bool RemoveField(string fieldName)
        {
            var f = Find(fieldName);
            if (f == null) return false;
            _fields.Remove(f);
            Changed?.Invoke();
            return true;
        }

        public Field GetField(string fieldName) => Find(fieldName);

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default(T);
            var f = Find(key);
            if (f == null) return false;
            if (!TryConvert(f.Value, typeof(T), out object v)) return false;
            value = (T)v;
            return true;
        }

        static bool TryConvert(object v, Type t, out object result)
        {
            result = null;
            if (v == null) return !t.IsValueType;
            if (t.IsInstanceOfType(v)) { result = v; return true; }
            if (t == typeof(System.Drawing.Color) && v is Color4f c4) { result = c4.AsSystemColor(); return true; }
            if (t == typeof(Color4f) && v is System.Drawing.Color sc) { result = new Color4f(sc); return true; }
            if (t == typeof(string)) { result = Convert.ToString(v, CultureInfo.InvariantCulture); return true; }
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(t) && t != typeof(string) && !(v is string) && t.IsPrimitive)
            {
                try { result = Convert.ChangeType(v, t, CultureInfo.InvariantCulture); return true; } catch { }
            }
            return false;
        }

        public int Count => _fields.Count;
        public IEnumerator<Field> GetEnumerator() => _fields.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
