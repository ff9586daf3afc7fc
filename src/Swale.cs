/*
 * Builds a C# proxy library from a template file beside the application executable, or reuses an
 * existing one beside this assembly, then binds the proxy's type by reflection. The static
 * constructor picks rebuild, reuse or abort from which of the two files exist and their write
 * times. It then loads the library and keeps one shared proxy instance plus four method handles in
 * static fields. The instance methods forward each call to that shared proxy.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Windows.Forms;

namespace Subassembly
{
    internal class Swale
    {
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Template present and library missing or older means rebuild. No template and no library
        /// means return with every field left null. Library present and no template means reuse it.
        /// </summary>
        static Swale()
        {
            string pathCurrent = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllFile = Path.Combine(pathCurrent, "d86fdae9b2ee4b938c938d948d855e39_Proxy.dll");
            string applicationExecutablePath = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(applicationExecutablePath, @"ProxyDllTemplate.tpl");

            bool toCompile = false;
            if (!File.Exists(proxyDllFile) && File.Exists(templateFile))
                toCompile = true;
            else if (File.Exists(templateFile))
            {
                DateTime dllFileTime = File.GetLastWriteTime(proxyDllFile);
                DateTime templateFileTime = File.GetLastWriteTime(templateFile);

                // If the library was written at 10:00 and the template at 10:05, then 10:00 <
                // 10:05 and the library is rebuilt; equal times keep it.
                if (dllFileTime < templateFileTime)
                    toCompile = true;
            }
            else if (!File.Exists(proxyDllFile))
                return; // Abort, neither library nor template found

            if (toCompile)
            {
                // Reached only when the template exists.
                string sourceCodes = File.ReadAllText(templateFile);
                // Each placeholder token is replaced everywhere in the template text before
                // compiling.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "Swale");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "d86fdae9b2ee4b938c938d948d855e39");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.4.1358.0");

                string dllWinforms = @"System.Windows.Forms.dll";
                string dllMsCSharp = @"Microsoft.CSharp.dll";
                string dllSystem = @"System.dll";
                string[] assemblies = new string[] { dllWinforms, dllMsCSharp, dllSystem };

                // The old build is deleted before compiling. If compilation throws, the exception
                // leaves the static constructor and no library remains, so the next start compiles
                // again.
                if (File.Exists(proxyDllFile))
                    File.Delete(proxyDllFile);
                CompileCodes(sourceCodes, assemblies, proxyDllFile);
            }

            // Runs after a rebuild and also when the existing library is kept: current, or with no template.
            InitializeMethods(proxyDllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any failure in loading, type lookup or instantiation is swallowed. Fields assigned
            // before the failure keep their values and the rest stay null.
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw instead of returning null, which sends
                // control to the catch.
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Swale", true);
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information. The output goes straight to the given
            // path rather than staying in memory.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cp.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults cr = provider.CompileAssemblyFromSource(cp, new string[] { sourceCodes });
                if (cr.Errors.HasErrors)
                {
                    // The message lists every compiler error, one per line, after the heading.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Calls the bound method on the shared instance with no arguments and discards any return
        /// value. The other three methods follow the same pattern.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
