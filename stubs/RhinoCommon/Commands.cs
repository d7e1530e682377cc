// Stand-in for the host's command layer (Rhino.Commands): Command with its registry and Begin/EndCommand
// events, Result, RunMode, Style, CommandStyleAttribute, CommandEventArgs; and the macro runner behind
// RhinoApp.RunScript (Command.RunMacro): the macro's first token names a registered command by its
// English name (a leading '_', '-' or '!' is ignored, '-' runs it as Scripted); the tokens after it answer
// the command's prompts in order (see Rhino.Input.Custom.MacroInput); tokens left over start the next command.
// Two commands of the host's own are built in: NamedView <name> restores that named view (camera and user
// data) in the active viewport, and Render runs the current render plug-in's Render.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Input.Custom;

namespace Rhino.Commands
{
  public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0fffffff }
  public enum RunMode { Interactive = 0, Scripted = 1 }

  [Flags]
  public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CommandStyleAttribute : Attribute
  {
    public CommandStyleAttribute(Style styles) { Styles = styles; }
    public Style Styles { get; }
  }

  public class CommandEventArgs : EventArgs
  {
    internal CommandEventArgs(Command cmd, RhinoDoc doc, Result result)
    {
      CommandId = cmd.Id; CommandEnglishName = cmd.EnglishName; CommandLocalName = cmd.LocalName;
      Document = doc; CommandResult = result;
      CommandPluginName = cmd.GetType().Assembly.GetName().Name;
    }
    public Guid CommandId { get; }
    public string CommandEnglishName { get; }
    public string CommandLocalName { get; }
    public string CommandPluginName { get; }
    public RhinoDoc Document { get; }
    public Result CommandResult { get; }
  }

  public abstract class Command
  {
    // the host's own scripted commands first; plug-ins add theirs
    static readonly List<Command> _registered = new List<Command> { new NamedViewCommand(), new RenderCommand(), new Render.RenderAssignMaterialToObjectsCommand(), new Render.RenderAssignMaterialToLayerCommand() };

    protected Command() { }

    public Guid Id => GetType().GUID;
    public abstract string EnglishName { get; }
    public virtual string LocalName => EnglishName;
    public Style Styles => (GetType().GetCustomAttributes(typeof(CommandStyleAttribute), true).FirstOrDefault() as CommandStyleAttribute)?.Styles ?? Style.None;

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    public static event EventHandler<CommandEventArgs> BeginCommand;
    public static event EventHandler<CommandEventArgs> EndCommand;

    /// <summary>Host-side: makes a command known to RunScript (done by PlugIn.LoadPlugInAssembly).</summary>
    public static void Register(Command command)
    {
      if (command != null && !_registered.Contains(command)) _registered.Add(command);
    }
    public static Command[] RegisteredCommands => _registered.ToArray();
    public static bool IsCommand(string name) => Find(name) != null;

    static Command Find(string name) =>
      _registered.LastOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase)) ??
      _registered.LastOrDefault(c => string.Equals(c.LocalName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs one command the way the host does: BeginCommand, RunCommand, EndCommand.</summary>
    internal Result Run(RhinoDoc doc, RunMode mode)
    {
      BeginCommand?.Invoke(this, new CommandEventArgs(this, doc, Result.Nothing));
      Result result;
      try { result = RunCommand(doc, mode); }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"Command {EnglishName} failed: {ex}");
        result = Result.Failure;
      }
      EndCommand?.Invoke(this, new CommandEventArgs(this, doc, result));
      return result;
    }

    /// <summary>
    /// Runs a macro. Returns false when a command is unknown or a command ends with Cancel or Failure.
    /// Built-in words: NoEcho / Echo (echo off/on), Enter and Cancel at command level (ignored).
    /// </summary>
    internal static bool RunMacro(string macro, bool echo)
    {
      var input = MacroInput.Push(macro);
      try
      {
        bool ok = true;
        while (input.TryNext(out string token))
        {
          bool scripted = false;
          int i = 0;
          while (i < token.Length && (token[i] == '_' || token[i] == '-' || token[i] == '!'))
          {
            if (token[i] == '-') scripted = true;
            i++;
          }
          string name = token.Substring(i);
          if (name.Length == 0) continue;
          if (name.Equals("NoEcho", StringComparison.OrdinalIgnoreCase)) { echo = false; continue; }
          if (name.Equals("Echo", StringComparison.OrdinalIgnoreCase)) { echo = true; continue; }
          if (name.Equals("Enter", StringComparison.OrdinalIgnoreCase) || name.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) continue;
          var cmd = Find(name);
          if (cmd == null)
          {
            RhinoApp.WriteLine($"Unknown command: {name}");
            return false;
          }
          if (echo) RhinoApp.WriteLine("Command: " + cmd.EnglishName);
          input.OptionValue = null; // an option's value answers only its own command's next prompt
          var result = cmd.Run(RhinoDoc.ActiveDoc, scripted ? RunMode.Scripted : RunMode.Interactive);
          if (echo || result == Result.Cancel || result == Result.Failure)
            RhinoApp.WriteLine($"{cmd.EnglishName}: {result}");
          if (result == Result.Cancel || result == Result.Failure) { ok = false; break; }
        }
        return ok;
      }
      finally { MacroInput.Pop(); }
    }
  }

  /// <summary>The host's NamedView command: the next token names the view to restore in the active viewport.</summary>
  [System.Runtime.InteropServices.Guid("0D3A3F37-6C55-4E43-9D2B-6E3F7E0B6A51")]
  sealed class NamedViewCommand : Command
  {
    public override string EnglishName => "NamedView";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var vp = doc?.Views.ActiveView?.ActiveViewport;
      if (vp == null || !MacroInput.Current.TryNext(out string name)) return Result.Cancel;
      int index = doc.NamedViews.FindByName(name.TrimStart('_'));
      if (index < 0) return Result.Failure;
      var saved = doc.NamedViews[index].Viewport;
      vp.IsPerspectiveProjection = saved.IsPerspectiveProjection; vp.IsTwoPointPerspectiveProjection = saved.IsTwoPointPerspectiveProjection;
      vp.CameraLocation = saved.CameraLocation; vp.CameraTarget = saved.TargetPoint; vp.CameraUp = saved.CameraUp;
      vp.Camera35mmLensLength = saved.Camera35mmLensLength;
      var data = new DocObjects.ViewportInfo(vp).UserDictionary;
      data.Clear();
      foreach (var kv in saved.UserDictionary) data[kv.Key] = kv.Value;
      return Result.Success;
    }
  }

  /// <summary>The host's Render: renders the active document with the current render plug-in.</summary>
  sealed class RenderCommand : Command
  {
    public override string EnglishName => "Render";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) =>
      Rhino.PlugIns.RenderPlugIn.Current?.RunRender(doc, mode, false) ?? Result.Failure;
  }
}
