// Stand-in for the host's command-line input (Rhino.Input, Rhino.Input.Custom): GetOption, GetString,
// GetPoint, GetObject, GetNumber and RhinoGet's static prompts, with option kinds OptionToggle, OptionDouble,
// OptionInteger, OptionColor, list options and valued options. There is no interactive command line: every
// prompt takes the next token of the running macro (MacroInput):
//   name=value or name value   picks the option 'name' and gives it 'value' (a toggle alone flips it;
//                              an option with a shown value takes only name=value: alone it keeps that value,
//                              and the value also answers the command's next string prompt)
//   Enter                      accepts nothing (cancels where nothing is not accepted)
//   a number / x,y,z / text    a number, a point or a string where the prompt accepts one
//   anything else, or no token left: the prompt is cancelled.
// A leading '_' on option names, values and Enter is ignored. GetObject takes the document's selected objects.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
  public enum GetResult
  {
    NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8,
    Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15,
  }

  public static class RhinoGet
  {
    static bool IsEnter(string t) => string.Equals(t.TrimStart('_'), "Enter", StringComparison.OrdinalIgnoreCase);
    /// <summary>The answer part of 'prompt=value' (or the token itself).</summary>
    static string Answer(string token)
    {
      int eq = token.IndexOf('=');
      return (eq >= 0 ? token.Substring(eq + 1) : token).TrimStart('_');
    }

    /// <summary>Next token: a number within the limits (or prompt=number); Enter keeps the value when acceptNothing.</summary>
    public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
    {
      if (!Custom.MacroInput.Current.TryNext(out var tok)) return Result.Cancel;
      if (IsEnter(tok)) return acceptNothing ? Result.Success : Result.Cancel;
      if (!double.TryParse(Answer(tok), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v < lowerLimit || v > upperLimit)
        return Result.Cancel;
      outputNumber = v;
      return Result.Success;
    }
    public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber) =>
      GetNumber(prompt, acceptNothing, ref outputNumber, double.MinValue, double.MaxValue);

    /// <summary>Next token: offPrompt or onPrompt (or prompt=that); Enter keeps the value when acceptNothing.</summary>
    public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
    {
      if (!Custom.MacroInput.Current.TryNext(out var tok)) return Result.Cancel;
      if (IsEnter(tok)) return acceptNothing ? Result.Success : Result.Cancel;
      var a = Answer(tok);
      if (string.Equals(a, onPrompt, StringComparison.OrdinalIgnoreCase)) boolValue = true;
      else if (string.Equals(a, offPrompt, StringComparison.OrdinalIgnoreCase)) boolValue = false;
      else return Result.Cancel;
      return Result.Success;
    }

    /// <summary>Next token: two screen corners 'x1,y1,x2,y2' in the active view.</summary>
    public static Result Get2dRectangle(bool allowClick, out Rectangle rectangle, out RhinoView rectView)
    {
      rectangle = Rectangle.Empty;
      rectView = RhinoDoc.ActiveDoc?.Views.ActiveView;
      if (!Custom.MacroInput.Current.TryNext(out var tok) || IsEnter(tok)) return Result.Cancel;
      var p = Answer(tok).Split(',');
      if (p.Length != 4) return Result.Cancel;
      var n = new int[4];
      for (int i = 0; i < 4; i++)
        if (!int.TryParse(p[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i])) return Result.Cancel;
      rectangle = Rectangle.FromLTRB(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]));
      return rectView == null ? Result.Failure : Result.Success;
    }
  }
}

namespace Rhino.Input.Custom
{
  /// <summary>The tokens of the running macro (nested RunScript calls get their own).</summary>
  public sealed class MacroInput
  {
    static readonly Stack<MacroInput> _stack = new Stack<MacroInput>();
    readonly Queue<string> _tokens;
    MacroInput(IEnumerable<string> tokens) { _tokens = new Queue<string>(tokens); }

    /// <summary>The tokens being answered (empty when no macro runs, so every prompt cancels).</summary>
    public static MacroInput Current => _stack.Count > 0 ? _stack.Peek() : new MacroInput(new string[0]);
    internal static MacroInput Push(string macro) { var m = new MacroInput(Tokenize(macro)); _stack.Push(m); return m; }
    internal static void Pop() { if (_stack.Count > 0) _stack.Pop(); }

    /// <summary>The value of the last 'name=value' string option: the command's next string prompt takes it as its answer.</summary>
    internal string OptionValue;

    public int Remaining => _tokens.Count;
    public bool TryNext(out string token)
    {
      if (_tokens.Count == 0) { token = null; return false; }
      token = _tokens.Dequeue();
      return true;
    }
    public bool TryPeek(out string token)
    {
      token = _tokens.Count > 0 ? _tokens.Peek() : null;
      return token != null;
    }

    /// <summary>Splits on white space; "double quotes" keep spaces inside one token (quotes removed).</summary>
    public static List<string> Tokenize(string macro)
    {
      var r = new List<string>();
      var sb = new StringBuilder();
      bool quoted = false, any = false;
      foreach (char c in macro ?? string.Empty)
      {
        if (c == '"') { quoted = !quoted; any = true; continue; }
        if (char.IsWhiteSpace(c) && !quoted)
        {
          if (any) r.Add(sb.ToString());
          sb.Clear(); any = false;
          continue;
        }
        sb.Append(c); any = true;
      }
      if (any) r.Add(sb.ToString());
      return r;
    }
  }

  public class PickContext : IDisposable
  {
    public PickContext() { }
    public void Dispose() { }
  }

  public class OptionToggle
  {
    public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
    public bool CurrentValue { get; set; }
    internal string OffValue { get; }
    internal string OnValue { get; }
  }

  public class OptionDouble
  {
    public OptionDouble(double initialValue) { CurrentValue = initialValue; }
    public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
    public OptionDouble(double initialValue, bool setLowerLimit, double limit)
    {
      CurrentValue = initialValue;
      if (setLowerLimit) Lower = limit; else Upper = limit;
    }
    public double CurrentValue { get; set; }
    internal double Lower = double.MinValue, Upper = double.MaxValue;
  }

  public class OptionInteger
  {
    public OptionInteger(int initialValue) { CurrentValue = initialValue; }
    public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
    public OptionInteger(int initialValue, bool setLowerLimit, int limit)
    {
      CurrentValue = initialValue;
      if (setLowerLimit) Lower = limit; else Upper = limit;
    }
    public int CurrentValue { get; set; }
    internal int Lower = int.MinValue, Upper = int.MaxValue;
  }

  public class OptionColor
  {
    public OptionColor(Color initialValue) { CurrentValue = initialValue; }
    public Color CurrentValue { get; set; }
  }

  public class CommandLineOption
  {
    internal enum Kind { Plain, Valued, Toggle, Double, Integer, List, Color }
    internal Kind OptionKind;
    internal OptionToggle Toggle; internal OptionDouble Double; internal OptionInteger Integer; internal OptionColor Color;
    internal string[] ListValues;

    public int Index { get; internal set; }
    public string EnglishName { get; internal set; }
    /// <summary>
    /// LocalName gives back the English name here, where Rhino returns the option's localized name.
    /// </summary>
    public string LocalName => EnglishName;
    public string StringOptionValue { get; internal set; }
    public int CurrentListOptionIndex { get; internal set; } = -1;

    /// <summary>Starts with a letter; letters, digits and '_' only.</summary>
    public static bool IsValidOptionName(string optionName) =>
      !string.IsNullOrEmpty(optionName) && char.IsLetter(optionName[0]) && optionName.All(c => char.IsLetterOrDigit(c) || c == '_');
    public static bool IsValidOptionValueName(string optionValue) => IsValidOptionName(optionValue);
  }

  public abstract class GetBaseClass : IDisposable
  {
    readonly List<CommandLineOption> _options = new List<CommandLineOption>();
    protected bool AcceptsNothing, AcceptsPoint, AcceptsNumber, AcceptsString;
    GetResult _result = GetResult.NoResult;
    CommandLineOption _option;
    Point3d _point;
    double _number;
    string _string;

    public string Prompt { get; private set; } = string.Empty;
    public void SetCommandPrompt(string prompt) => Prompt = prompt ?? string.Empty;
    /// <summary>
    /// ClearDefault has an empty body in this stub, which never stores a default answer; Rhino's
    /// clears the defaults set on the prompt.
    /// </summary>
    public void ClearDefault() { }
    public void AcceptNothing(bool enable) => AcceptsNothing = enable;
    public void AcceptPoint(bool enable) => AcceptsPoint = enable;
    /// <summary>
    /// acceptZero is ignored, so zero is taken whenever numbers are; in Rhino, passing false makes
    /// the prompt refuse zero.
    /// </summary>
    public void AcceptNumber(bool enable, bool acceptZero) => AcceptsNumber = enable;
    public void AcceptString(bool enable) => AcceptsString = enable;

    int Add(CommandLineOption o)
    {
      o.Index = _options.Count + 1;
      _options.Add(o);
      return o.Index;
    }
    public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption, OptionKind = CommandLineOption.Kind.Plain });
    // the value is only shown: StringOptionValue is assigned by Get when an answer gives one ('name=value')
    public int AddOption(string englishOption, string englishOptionValue) =>
      Add(new CommandLineOption { EnglishName = englishOption, OptionKind = CommandLineOption.Kind.Valued });
    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
      Add(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue, OptionKind = CommandLineOption.Kind.Toggle });
    public int AddOptionDouble(string englishName, ref OptionDouble numberValue) =>
      Add(new CommandLineOption { EnglishName = englishName, Double = numberValue, OptionKind = CommandLineOption.Kind.Double });
    public int AddOptionInteger(string englishName, ref OptionInteger intValue) =>
      Add(new CommandLineOption { EnglishName = englishName, Integer = intValue, OptionKind = CommandLineOption.Kind.Integer });
    public int AddOptionColor(string englishName, ref OptionColor colorValue) =>
      Add(new CommandLineOption { EnglishName = englishName, Color = colorValue, OptionKind = CommandLineOption.Kind.Color });
    public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) =>
      Add(new CommandLineOption { EnglishName = englishOptionName, ListValues = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex, OptionKind = CommandLineOption.Kind.List });
    public void ClearCommandOptions() => _options.Clear();

    public GetResult Result() => _result;
    public Result CommandResult() => _result == GetResult.Cancel || _result == GetResult.NoResult ? Commands.Result.Cancel : Commands.Result.Success;
    public CommandLineOption Option() => _result == GetResult.Option ? _option : null;
    public int OptionIndex() => Option()?.Index ?? -1;
    public string StringResult() => _string;
    public Point3d Point() => _point;
    public double Number() => _number;

    protected GetResult Set(GetResult r) => _result = r;

    /// <summary>Reads one answer from the macro: an option, Enter, or what the subclass accepts.</summary>
    protected GetResult ReadAnswer()
    {
      _option = null;
      var input = MacroInput.Current;
      var optionValue = input.OptionValue;
      input.OptionValue = null;
      if (optionValue != null && AcceptsString) { _string = optionValue; return Set(GetResult.String); }
      if (!input.TryNext(out var tok)) return Set(GetResult.Cancel);
      var bare = tok.TrimStart('_');
      if (bare.Equals("Enter", StringComparison.OrdinalIgnoreCase))
        return Set(AcceptsNothing ? GetResult.Nothing : GetResult.Cancel);
      if (bare.Equals("Cancel", StringComparison.OrdinalIgnoreCase) || bare.Equals("Escape", StringComparison.OrdinalIgnoreCase))
        return Set(GetResult.Cancel);

      int eq = bare.IndexOf('=');
      string key = eq >= 0 ? bare.Substring(0, eq) : bare;
      string value = eq >= 0 ? bare.Substring(eq + 1) : null;
      var opt = _options.FirstOrDefault(o => string.Equals(o.EnglishName, key, StringComparison.OrdinalIgnoreCase));
      if (opt != null)
        return Set(ApplyOption(opt, value, input) ? GetResult.Option : GetResult.Cancel);

      if (AcceptsNumber && double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) { _number = n; return Set(GetResult.Number); }
      if (AcceptsPoint && TryParsePoint(tok, out var p)) { _point = p; return Set(GetResult.Point); }
      if (AcceptsString) { _string = tok; return Set(GetResult.String); }
      return Set(OtherAnswer(tok));
    }

    /// <summary>Answers a subclass takes besides options (point, string, number); Cancel by default.</summary>
    protected virtual GetResult OtherAnswer(string token) => GetResult.Cancel;

    bool ApplyOption(CommandLineOption opt, string value, MacroInput input)
    {
      _option = opt;
      bool NextValue(Func<string, bool> fits)
      {
        if (value != null) return true;
        if (input.TryPeek(out var next) && fits(next)) { input.TryNext(out value); return true; }
        return false;
      }
      switch (opt.OptionKind)
      {
        case CommandLineOption.Kind.Plain:
          return value == null;
        case CommandLineOption.Kind.Valued:
          // only 'name=value' gives it a value (which also answers the command's next string prompt): after 'name'
          // alone the next token answers the command's next prompt
          if (value != null) opt.StringOptionValue = input.OptionValue = value;
          return true;
        case CommandLineOption.Kind.Toggle:
        {
          bool Is(string t, string name) => string.Equals(t.TrimStart('_'), name, StringComparison.OrdinalIgnoreCase);
          if (!NextValue(t => Is(t, opt.Toggle.OffValue) || Is(t, opt.Toggle.OnValue) || Is(t, "true") || Is(t, "false")))
          {
            opt.Toggle.CurrentValue = !opt.Toggle.CurrentValue;
            return true;
          }
          if (Is(value, opt.Toggle.OnValue) || Is(value, "true")) opt.Toggle.CurrentValue = true;
          else if (Is(value, opt.Toggle.OffValue) || Is(value, "false")) opt.Toggle.CurrentValue = false;
          else return false;
          return true;
        }
        case CommandLineOption.Kind.Double:
        {
          if (!NextValue(t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) return false;
          if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || d < opt.Double.Lower || d > opt.Double.Upper) return false;
          opt.Double.CurrentValue = d;
          return true;
        }
        case CommandLineOption.Kind.Integer:
        {
          if (!NextValue(t => int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))) return false;
          if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) || i < opt.Integer.Lower || i > opt.Integer.Upper) return false;
          opt.Integer.CurrentValue = i;
          return true;
        }
        case CommandLineOption.Kind.List:
        {
          int Find(string t) => Array.FindIndex(opt.ListValues, v => string.Equals(v, t.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
          if (!NextValue(t => Find(t) >= 0)) return false;
          int idx = Find(value);
          if (idx < 0) return false;
          opt.CurrentListOptionIndex = idx;
          opt.StringOptionValue = opt.ListValues[idx];
          return true;
        }
        case CommandLineOption.Kind.Color:
        {
          // r,g,b or r,g,b,a (0-255)
          bool Parse(string t, out Color c)
          {
            c = System.Drawing.Color.Empty;
            var p = t.Split(',');
            if (p.Length < 3 || p.Length > 4) return false;
            var n = new int[p.Length];
            for (int k = 0; k < p.Length; k++)
              if (!int.TryParse(p[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[k]) || n[k] < 0 || n[k] > 255) return false;
            c = p.Length == 4 ? System.Drawing.Color.FromArgb(n[3], n[0], n[1], n[2]) : System.Drawing.Color.FromArgb(n[0], n[1], n[2]);
            return true;
          }
          if (!NextValue(t => Parse(t, out _))) return false;
          if (!Parse(value, out var col)) return false;
          opt.Color.CurrentValue = col;
          return true;
        }
      }
      return false;
    }

    internal static bool TryParsePoint(string t, out Point3d p)
    {
      p = Point3d.Unset;
      var s = t.Split(',');
      if (s.Length < 2 || s.Length > 3) return false;
      var v = new double[3];
      for (int i = 0; i < s.Length; i++)
        if (!double.TryParse(s[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
      p = new Point3d(v[0], v[1], v[2]);
      return true;
    }

    public void Dispose() { }
  }

  public class GetOption : GetBaseClass
  {
    public GetOption() { }
    public GetResult Get() => ReadAnswer();
  }

  public class GetString : GetBaseClass
  {
    public GetString() { AcceptsString = true; }
    public GetResult Get() => ReadAnswer();
    /// <summary>
    /// GetLiteralString reads exactly as Get does here; Rhino's takes the whole typed line, spaces
    /// included, as the string.
    /// </summary>
    public GetResult GetLiteralString() => ReadAnswer();
  }

  public class GetPoint : GetBaseClass
  {
    public GetPoint() { AcceptsPoint = true; }
    public GetResult Get() => ReadAnswer();
  }

  public class GetNumber : GetBaseClass
  {
    public GetNumber() { AcceptsNumber = true; }
    public GetResult Get() => ReadAnswer();
  }

  public class GetInteger : GetBaseClass
  {
    public GetInteger() { AcceptsNumber = true; }
    public GetResult Get() => ReadAnswer();
    /// <summary>
    /// A non-integer answer is accepted and rounded (2.5 rounds to even, giving 2), whereas Rhino's
    /// integer prompt takes only whole numbers.
    /// </summary>
    public int Number() => (int)Math.Round(base.Number());
  }

  /// <summary>
  /// Takes the document's selected objects when there are enough; otherwise reads a token naming objects
  /// (ids or names, comma separated), or an option, or Enter.
  /// </summary>
  public class GetObject : GetBaseClass
  {
    List<ObjRef> _objects = new List<ObjRef>();
    public GetObject() { }
    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
    public bool SubObjectSelect { get; set; }
    public bool GroupSelect { get; set; }
    public int ObjectCount => _objects.Count;
    public ObjRef[] Objects() => _objects.ToArray();
    public ObjRef Object(int index) => _objects[index];
    /// <summary>
    /// Both selection settings are ignored: GetMultiple always tries the current selection first
    /// and only then reads the macro.
    /// </summary>
    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }
    public void EnablePostSelect(bool enable) { }

    bool Fits(RhinoObject o) => o != null && (GeometryFilter == ObjectType.AnyObject || (GeometryFilter & o.ObjectType) != 0);

    public GetResult Get() => GetMultiple(1, 1);
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
      var doc = RhinoDoc.ActiveDoc;
      _objects = doc?.Objects.GetSelectedObjects(true, false).Where(Fits).Select(o => new ObjRef(o)).ToList() ?? new List<ObjRef>();
      if (_objects.Count > 0 && _objects.Count >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || _objects.Count <= maximumNumber))
        return Set(GetResult.Object);
      _objects.Clear();
      _min = minimumNumber; _max = maximumNumber;
      return ReadAnswer();
    }
    int _min, _max;

    protected override GetResult OtherAnswer(string token)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return GetResult.Cancel;
      var found = new List<ObjRef>();
      foreach (var part in token.Split(','))
      {
        RhinoObject o = Guid.TryParse(part, out var id) ? doc.Objects.FindId(id)
          : doc.Objects.FirstOrDefault(x => string.Equals(x.Name, part, StringComparison.OrdinalIgnoreCase));
        if (!Fits(o)) return GetResult.Cancel;
        found.Add(new ObjRef(o));
      }
      if (found.Count < Math.Max(1, _min) || (_max > 0 && found.Count > _max)) return GetResult.Cancel;
      _objects = found;
      return GetResult.Object;
    }
  }
}
