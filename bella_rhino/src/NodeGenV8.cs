/*
 * Compiles a string of C# source into an in-memory assembly with Roslyn and returns it, or returns
 * null when the input is null or empty, when Roslyn cannot be used, or when compilation fails.
 * Every Roslyn type and method is reached through reflection or `dynamic`, so the plug-in builds
 * without a compile-time reference to Microsoft.CodeAnalysis. The steps run in a fixed order:
 * parse the source into a syntax tree, build metadata references, set compilation options, create
 * the compilation, then emit into a memory stream and load the bytes. Progress and errors are
 * written to the console through `PlugIn`.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace bella_rhino
{
  static class NodeGenV8
  {
    /// <summary>
    /// Returns the loaded assembly, or null. Callers must check for null because every failure is
    /// logged and swallowed rather than thrown.
    /// </summary>
    public static Assembly Gen(string code)
    {
      Assembly assembly = null;
      try
      {
        if (!String.IsNullOrEmpty(code))
        {
          try
          {
            // The extra runtime references are wanted only when Rhino's major version is above 7
            // and the host is not running on .NET Framework. In every other case both paths stay
            // empty, and the reference array later keeps just three entries.
            bool addSystemRuntime = Rhino.RhinoApp.Version.Major > 7;
            string mscorlibPath = string.Empty;
            string systemRuntimePath = string.Empty;
            if (addSystemRuntime && !util.OnDotNetFramework)
            {
              // The runtime directory is taken as the folder holding the assembly that defines
              // `Enumerable`. `mscorlib.dll` and `System.Runtime.dll` are expected to sit beside
              // it.
              var coreDir = new DirectoryInfo(typeof(Enumerable).GetTypeInfo().Assembly.Location).Parent.FullName;
              mscorlibPath = Path.Combine(coreDir, "mscorlib.dll");
              systemRuntimePath = Path.Combine(coreDir, "System.Runtime.dll");
              PlugIn.ConsoleWriteLine("coreDir: {0}", coreDir);
              PlugIn.ConsoleWriteLine("mscorlibPath: {0}", mscorlibPath);
              PlugIn.ConsoleWriteLine("systemRuntimePath: {0}", systemRuntimePath);
            }

            // Load assemblies that we need.
            Assembly microsoftCodeAnalysisAssembly = Assembly.Load("Microsoft.CodeAnalysis");
            Assembly microsoftCodeAnalysisCSharpAssembly = Assembly.Load("Microsoft.CodeAnalysis.CSharp");
            Assembly systemCollectionsImmutableAssembly = Assembly.Load("System.Collections.Immutable");

            if (microsoftCodeAnalysisAssembly == null)
            {
              PlugIn.ConsoleWriteError("Microsoft.CodeAnalysis could not be loaded, will try to fall back to CSharpCodeProvider.");
            }
            else if (microsoftCodeAnalysisCSharpAssembly == null)
            {
              PlugIn.ConsoleWriteError("Microsoft.CodeAnalysis.CSharp could not be loaded, will try to fall back to CSharpCodeProvider.");
            }
            else if (systemCollectionsImmutableAssembly == null)
            {
              PlugIn.ConsoleWriteError("System.Collections.Immutable could not be loaded, will try to fall back to CSharpCodeProvider.");
            }
            else
            {
              // If we can use Roslyn, we prefer it.
              PlugIn.ConsoleWriteLine("Attempting to compile Bella nodes ...");

              // Each Roslyn type is found by its exact full name among the exported types, and
              // `FirstOrDefault` yields null when the name is missing. A null type is not checked
              // here; it makes a later `GetMethod`, `MakeGenericType` or `Activator` call throw,
              // and the inner catch handles that.
              Type csharpSyntaxTreeType = microsoftCodeAnalysisCSharpAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree").FirstOrDefault();
              Type syntaxTreeType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.SyntaxTree").FirstOrDefault();
              Type csharpParseOptionsType = microsoftCodeAnalysisCSharpAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.CSharp.CSharpParseOptions").FirstOrDefault();
              Type metadataReferenceType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.MetadataReference").FirstOrDefault();
              Type metadataReferencePropertiesType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.MetadataReferenceProperties").FirstOrDefault();
              Type documentationProviderType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.DocumentationProvider").FirstOrDefault();
              Type csharpCompilationType = microsoftCodeAnalysisCSharpAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.CSharp.CSharpCompilation").FirstOrDefault();
              Type csharpCompilationOptionsType = microsoftCodeAnalysisCSharpAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions").FirstOrDefault();
              Type outputKindType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.OutputKind").FirstOrDefault();
              Type optimizationLevelType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.OptimizationLevel").FirstOrDefault();
              Type platformType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.Platform").FirstOrDefault();
              Type reportDiagnosticType = microsoftCodeAnalysisAssembly.GetExportedTypes().Where(x => x.FullName == "Microsoft.CodeAnalysis.ReportDiagnostic").FirstOrDefault();
              Type immutableArrayType = systemCollectionsImmutableAssembly.GetExportedTypes().Where(x => x.FullName == "System.Collections.Immutable.ImmutableArray`1").FirstOrDefault();
              // A type that was not found prints as an empty value, so this log shows which lookup
              // failed.
              PlugIn.ConsoleWriteLine("type 0:  {0}", csharpSyntaxTreeType);
              PlugIn.ConsoleWriteLine("type 1:  {0}", syntaxTreeType);
              PlugIn.ConsoleWriteLine("type 2:  {0}", csharpParseOptionsType);
              PlugIn.ConsoleWriteLine("type 3:  {0}", metadataReferenceType);
              PlugIn.ConsoleWriteLine("type 4:  {0}", metadataReferencePropertiesType);
              PlugIn.ConsoleWriteLine("type 5:  {0}", documentationProviderType);
              PlugIn.ConsoleWriteLine("type 6:  {0}", csharpCompilationType);
              PlugIn.ConsoleWriteLine("type 7:  {0}", csharpCompilationOptionsType);
              PlugIn.ConsoleWriteLine("type 8:  {0}", outputKindType);
              PlugIn.ConsoleWriteLine("type 9:  {0}", optimizationLevelType);
              PlugIn.ConsoleWriteLine("type 10: {0}", platformType);
              PlugIn.ConsoleWriteLine("type 11: {0}", reportDiagnosticType);
              PlugIn.ConsoleWriteLine("type 12: {0}", immutableArrayType);

              PlugIn.ConsoleWriteLine("CSharpSyntaxTree.ParseText");
              // The parse overload is chosen by its exact parameter list (text, parse options,
              // path, encoding, cancellation token). The null options and encoding and the empty
              // path are passed straight through as arguments. If the loaded Roslyn lacks this
              // overload, `GetMethod` returns null and `Invoke` throws into the inner catch.
              dynamic syntaxTree = csharpSyntaxTreeType.GetMethod("ParseText", new Type[] { typeof(string), csharpParseOptionsType, typeof(string), typeof(System.Text.Encoding), typeof(System.Threading.CancellationToken)}).Invoke(null, new object[] { code, null, String.Empty, null, new System.Threading.CancellationToken() });

              PlugIn.ConsoleWriteLine("MetadataReference.CreateFromFile 0");
              // The first reference is the assembly that defines `object`, the core library of
              // whichever runtime is hosting Rhino.
              dynamic coreLibReference = metadataReferenceType.GetMethod("CreateFromFile", new Type[] { typeof(string), metadataReferencePropertiesType, documentationProviderType }).Invoke(null, new object[] { typeof(object).Assembly.Location, null, null });

              PlugIn.ConsoleWriteLine("MetadataReference.CreateFromFile 1");
              // RhinoCommon is referenced so the compiled code can use Rhino types.
              dynamic rhinoCommonReference = metadataReferenceType.GetMethod("CreateFromFile", new Type[] { typeof(string), metadataReferencePropertiesType, documentationProviderType }).Invoke(null, new object[] { typeof(Rhino.RhinoDoc).Assembly.Location, null, null });

              PlugIn.ConsoleWriteLine("MetadataReference.CreateFromFile 2");
              // The executing plug-in assembly is referenced too, so the generated code can refer
              // to this plug-in's own types.
              dynamic pluginReference = metadataReferenceType.GetMethod("CreateFromFile", new Type[] { typeof(string), metadataReferencePropertiesType, documentationProviderType }).Invoke(null, new object[] { Assembly.GetExecutingAssembly().Location, null, null });

              dynamic mscorlibReference = null;
              dynamic systemRuntimeReference = null;

              // Both paths are set together in the block above, so either both references are
              // created here or neither is.
              if (!string.IsNullOrWhiteSpace(mscorlibPath) && !string.IsNullOrWhiteSpace(systemRuntimePath))
              {
                PlugIn.ConsoleWriteLine("MetadataReference.CreateFromFile 3");
                mscorlibReference = metadataReferenceType.GetMethod("CreateFromFile", new Type[] { typeof(string), metadataReferencePropertiesType, documentationProviderType }).Invoke(null, new object[] { mscorlibPath, null, null });
                PlugIn.ConsoleWriteLine("MetadataReference.CreateFromFile 4");
                systemRuntimeReference = metadataReferenceType.GetMethod("CreateFromFile", new Type[] { typeof(string), metadataReferencePropertiesType, documentationProviderType }).Invoke(null, new object[] { systemRuntimePath, null, null });
              }

              PlugIn.ConsoleWriteLine("Array.CreateInstance SyntaxTree[]");
              // The array is built with the Roslyn element type rather than as `object[]`, so it
              // fits the `SyntaxTree` array type used in the `Create` lookup below.
              dynamic syntaxTrees = Array.CreateInstance(syntaxTreeType, 1);
              syntaxTrees.SetValue(syntaxTree, 0);

              PlugIn.ConsoleWriteLine("Array.CreateInstance MetadataReference[]");
              // The size is 3 plus one for each optional reference. On .NET Framework that gives
              // 3; when the runtime paths were found it gives 3 + 1 + 1 = 5.
              dynamic references = Array.CreateInstance(metadataReferenceType, 3 + (mscorlibReference == null ? 0 : 1) + (systemRuntimeReference == null ? 0 : 1));
              references.SetValue(coreLibReference, 0);
              references.SetValue(rhinoCommonReference, 1);
              references.SetValue(pluginReference, 2);

              if (mscorlibReference != null)
              {
                references.SetValue(mscorlibReference, 3);
              }
              if (systemRuntimeReference != null)
              {
                // Index 4 relies on mscorlibReference having taken index 3, which the shared condition
                // guarantees.
                references.SetValue(systemRuntimeReference, 4);
              }

              // A fresh GUID string gives each compiled assembly a distinct name, so repeated
              // calls in one process do not produce assemblies with the same identity.
              string name = Guid.NewGuid().ToString();
              // The number is converted to the Roslyn `Platform` enum through `Enum.ToObject` in
              // the options below.
              int platform = 2;

              // `Activator.CreateInstance` has to find a constructor that accepts these 25
              // positional arguments in this order, with enum values converted from their numbers.
              // If the Roslyn version's constructor differs, it throws and the inner catch reports
              // that Roslyn cannot be used.
              dynamic compilationOptions = Activator.CreateInstance(
                              csharpCompilationOptionsType,
                              Enum.ToObject(outputKindType, 2), // outputKind: DynamicallyLinkedLibrary
                              false,            // reportSuppressedDiagnostics
                              null,             // moduleName
                              null,             // mainTypeName
                              null,             // scriptClassName
                              null,             // usings
                              Enum.ToObject(optimizationLevelType, 1), // optimizationLevel: Release
                              false,            // checkOverflow
                              true,             // allowUnsafe
                              null,             // cryptoKeyContainer
                              null,             // cryptoKeyFile
                              Activator.CreateInstance(immutableArrayType.MakeGenericType(typeof(byte))), // cryptoPublicKey
                              null,             // delaySign
                              Enum.ToObject(platformType, platform), // platform
                              Enum.ToObject(reportDiagnosticType, 0), // generalDiagnosticOption
                              4,                // warningLevel
                              null,             // specificDiagnosticOptions
                              true,             // concurrentBuild
                              false,            // deterministic
                              null,             // xmlReferenceResolver
                              null,             // sourceReferenceResolver
                              null,             // metadataReferenceResolver
                              null,             // assemblyIdentityComparer
                              null,             // strongNameProvider
                              false             // publicSign
                            );

              PlugIn.ConsoleWriteLine("CSharpCompilation.Create");
              // The overload is found by a parameter list of name, `SyntaxTree` array,
              // `MetadataReference` array and options, and is then invoked with the typed arrays
              // built above.
              dynamic compilation = csharpCompilationType.GetMethod("Create", new Type[] { typeof(string), syntaxTreeType.MakeArrayType(), metadataReferenceType.MakeArrayType(), csharpCompilationOptionsType }).Invoke(null, new object[] { name, syntaxTrees, references, compilationOptions });

              using (MemoryStream memStream = new MemoryStream())
              {
                // Because `compilation` is `dynamic`, `Emit` is bound at runtime against the real
                // Roslyn type and writes the assembly image into the memory stream.
                dynamic emitResult = compilation.Emit(memStream);

                memStream.Seek(0, SeekOrigin.Begin);  // reset stream

                // A zero-length image counts as failure even when `Success` is true, so
                // `Assembly.Load` is never handed an empty byte array.
                if (!emitResult.Success || memStream.Length == 0)
                {
                  PlugIn.ConsoleWriteError("Roslyn compilation of Bella nodes failed:");
                  // Emit compilation errors
                  foreach (dynamic e in emitResult.Diagnostics)
                  {
                    PlugIn.ConsoleWriteError("{0}", e);
                  }
                }
                else
                {
                  // `ToArray` copies the whole stream, and those bytes are loaded as a new
                  // assembly in the current process.
                  assembly = Assembly.Load(memStream.ToArray());
                  if (assembly == null)
                  {
                    PlugIn.ConsoleWriteError("Assembly.Load(MemoryStream) failed with Roslyn-compiled Bella nodes.");
                  }
                  else
                  {
                    PlugIn.ConsoleWriteLine("Roslyn compilation of Bella nodes succeeded: {0}", assembly);
                  }
                }
              }
            }
          }
          catch (Exception exc)
          {
            // This catch covers any reflection or Roslyn failure from the attempt above. It logs
            // the full exception and leaves `assembly` null, because `assembly` is assigned only
            // after a successful emit.
            PlugIn.ConsoleWriteLine("cannot use Roslyn to compile Bella nodes: {0}", exc.ToString());
          }
        }
      }
      catch (Exception exc)
      {
        // Anything that escapes the inner try resets the result to null, so a caller never
        // receives an assembly from a run that ended in an error.
        assembly = null;
        PlugIn.ConsoleWriteError("Unexpected error while compiling Bella nodes: {0}", exc.ToString());
      }

      // The method returns null for null or empty input, for a Roslyn assembly that cannot be
      // loaded, for a failed compile, or for any exception; otherwise it returns the loaded
      // assembly.
      return assembly;
    }
  }
}
