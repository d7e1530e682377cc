/*
 * Lazily binds a native RDK function so that MakeGroupInstance can ask Rhino's C++ content to make
 * a group instance and get back a managed RenderContent. The first call finds rdk.rhp next to the
 * RhinoCommon assembly, opens it, looks up the exported method and caches both a delegate to it
 * and the non-public RenderContent.FromPointer found by reflection. Each step of that chain sets
 * s_RdkLoadFailed and logs if it fails. From then on MakeGroupInstance returns its input
 * unchanged. All of this runs under the s_RdkLoadSync lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace bella_rhino
{
	static class Interop
	{
		/// <summary>
		/// Nothing shown here resets this flag, so after one failure loading is not tried again.
		/// </summary>
		internal static bool s_RdkLoadFailed = false;
		internal static object s_RdkLoadSync = new object();

		internal delegate IntPtr pMakeGroupInstance(IntPtr pRenderContent);
		internal static pMakeGroupInstance RenderContent_MakeGroupInstance = null;
		internal static MethodInfo RenderContent_FromPointer = null;

        static bool GetRdkPath(out string path)
		{
			Assembly assembly = Assembly.GetAssembly(typeof(Rhino.Render.RenderContent));
			var rhinoDir = Path.GetDirectoryName(assembly.Location);
			// Goes up one directory from the RhinoCommon assembly's folder and then into Plug-ins.
			path = Path.Combine(rhinoDir, "..", "Plug-ins", "rdk.rhp");
			if(!File.Exists(path))
            {
				s_RdkLoadFailed = true;
				bella.bella.logError("failed to find RDK library: {0}", path);
            }
			return !s_RdkLoadFailed;
		}

        static bool GetRdkModule(out IntPtr pModule)
        {
			pModule = IntPtr.Zero;
			if (!GetRdkPath(out var dllPath))
				return false;

			pModule = bella.os.dlOpen(dllPath);
			if(pModule == IntPtr.Zero)
            {
				s_RdkLoadFailed = true;
				bella.bella.logError("failed to load RDK library: {0}", dllPath);
            }
			return !s_RdkLoadFailed;
		}


		static bool GetRdkMakeInstance(out IntPtr pProc)
		{

			pProc = IntPtr.Zero;
			if (!GetRdkModule(out var pModule))
				return false;

			// The method is found by its decorated C++ export name, not by a plain name.
			pProc = bella.os.dlSym("?MakeGroupInstance@CRhRdkContent@@UEBAPEAV1@XZ", pModule);
			if (pProc == IntPtr.Zero)
			{
				s_RdkLoadFailed = true;
				bella.bella.logError("failed to locate CRhRdkContent::MakeGroupInstance method in RDK library.");
			}
			return !s_RdkLoadFailed;
		}

		public static Rhino.Render.RenderContent MakeGroupInstance(Rhino.Render.RenderContent rc)
		{
			lock(s_RdkLoadSync)
            {
                if (RenderContent_MakeGroupInstance != null)
                {
                    IntPtr pMade = RenderContent_MakeGroupInstance(rc.CppPointer);

                    // FromPointer wraps the native pointer in a managed RenderContent; the "as"
                    // cast yields null if the result is not a RenderContent.
                    var wrapper = RenderContent_FromPointer.Invoke(null, new object[] { pMade }) as Rhino.Render.RenderContent;
                    return wrapper;
                }
                else if (!s_RdkLoadFailed)
                {
                    if (!GetRdkMakeInstance(out IntPtr pProc))
                        return rc;
                    RenderContent_MakeGroupInstance = Marshal.GetDelegateForFunctionPointer(pProc, typeof(pMakeGroupInstance)) as pMakeGroupInstance;
                    RenderContent_FromPointer = typeof(Rhino.Render.RenderContent).GetMethod("FromPointer", BindingFlags.Static | BindingFlags.NonPublic);
                    if (RenderContent_FromPointer == null)
                    {
                        // Clearing the delegate keeps later calls from taking the first branch
                        // while FromPointer is still null.
                        RenderContent_MakeGroupInstance = null;
                        s_RdkLoadFailed = true;
                        bella.bella.logError("failed to locate RenderContent.FromPointer method.");
                        return rc;
                    }

                    // Both cached members are now set, so this call takes the first branch; the
                    // lock can be taken again because Monitor locks are re-entrant on the same
                    // thread.
                    return MakeGroupInstance(rc);
                }

            }

            return rc;
		}
	}
}
