/*
 * Compiles a string of C# source into an in-memory assembly with the CodeDom C# provider,
 * referencing RhinoCommon and the executing plug-in assembly. The provider's
 * CompileAssemblyFromSource is looked up and invoked through reflection. The result is null for
 * empty source, for a failed compile (each compiler error is written to the console) and for any
 * exception. The exception text is written only on Rhino versions before 8.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using Rhino;

namespace bella_rhino
{
  internal static class NodeGenV6
  {
    public static Assembly Gen(string code)
    {
      Assembly assembly = null;

      try
      {
        if (!string.IsNullOrEmpty(code))
        {
          // CodeDom

          CompilerParameters cp = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
          cp.ReferencedAssemblies.Add(typeof(RhinoDoc).Assembly.Location);

          var executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
          cp.ReferencedAssemblies.Add(executingAssemblyPath);

          var providerType = typeof(Microsoft.CSharp.CSharpCodeProvider);
          object codeProvider = Activator.CreateInstance(providerType);
          PlugIn.ConsoleWriteLine("CSharpCodeProvider -> {0}", codeProvider);
          var compileMethod = providerType.GetMethod("CompileAssemblyFromSource", new[] { typeof(CompilerParameters), typeof(string[]) });
          PlugIn.ConsoleWriteLine("CSharpCodeProvider.CompileAssemblyFromSource");
          var cr = compileMethod.Invoke(codeProvider, new object[] { cp, new string[] { code } }) as CompilerResults;

          Assembly ca = null;
          // Reading CompiledAssembly is wrapped so that a throw while reading it counts as a
          // failed compile.
          try { ca = cr?.CompiledAssembly; }
          catch { }

          if (ca == null)
          {
            PlugIn.ConsoleWriteError("BCSharpCodeProvider compilation of Bella nodes failed:");
            foreach (var err in cr.Errors)
              PlugIn.ConsoleWriteError("{0}", err);
          }
          else
          {
            assembly = cr.CompiledAssembly;
            PlugIn.ConsoleWriteLine("CSharpCodeProvider compilation of Bella nodes succeeded: {0}", assembly);
          }
        }
      }
      catch (Exception ex)
      {
        assembly = null;
        // On Rhino 8 and later the exception is swallowed silently and null is returned.
        if (RhinoApp.Version.Major < 8)
          PlugIn.ConsoleWriteError("unexpected error while using CSharpCodeProvider to compile Bella nodes: {0}", ex.ToString());
      }
      return assembly;
    }
  }
}
