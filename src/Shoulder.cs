/*
 * Forwards Shoulder's four public methods through reflection to an instance of a type in a
 * separately compiled proxy library kept beside this assembly. The static constructor runs once
 * before first use: it decides whether the proxy library must be rebuilt from a text template in
 * the running application's folder, compiles it if so, then loads it and caches the method handles
 * and one instance. Each public call invokes its cached method on that instance with no arguments
 * and drops any return value.
 */
using System;
using System.IO;
using System.Reflection;

namespace Subassembly
{
    internal class Shoulder
    {
        private static object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;
            
        static Shoulder()
        {
            string ourPath = Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().Location );
            string dllFile = Path.Combine( ourPath, "641317e3c9d145ba9a6b0b959b87e8fb_Proxy.dll" );
            
            string applicationPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateProxyFile = Path.Combine(applicationPath, "ProxyDllTemplate.tpl");
            
            bool recompile = false;
            // A rebuild is needed when the library is missing, or when the template exists and was
            // written later than the library; a library with an older template is reused.
            if (!File.Exists(dllFile)) recompile = true; else
            {
                if (File.Exists(templateProxyFile))
                {
                    DateTime dllFileTime = File.GetLastWriteTime(dllFile);
                    DateTime templateFileTime = File.GetLastWriteTime(templateProxyFile);
                    // delete and recompile if the source file is newer than the dll
                    if (dllFileTime < templateFileTime) recompile = true;
                }
                else
                {
                    // When the library exists but the template does not, the library is kept
                    // and loaded as it is.
                }
            }
            if (recompile)
            {
                // If the library and the template are both missing, this read throws and the
                // static constructor fails. The three placeholders are replaced with the class
                // name, a fixed file name and a fixed version string.
                string sourceCodes = File.ReadAllText(templateProxyFile);
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "Shoulder");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "641317e3c9d145ba9a6b0b959b87e8fb");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.3.854.0");
                
                string [] assembliesReferenced = {"System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll"};
                // Removes the outdated library so the compiler can write its output to the same
                // path.
                if (File.Exists(dllFile)) File.Delete(dllFile);
                // compile
                Shoulder.CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }
            // Runs whether or not a compile happened, so an existing library is loaded as it
            // stands.
            Shoulder.InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {            
            // Any load or reflection failure is thrown on, so it escapes the static constructor as
            // a TypeInitializationException instead of leaving the fields null.
            try
            {
                System.Reflection.Assembly asmProxy = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw instead of returning null.
                Type subasmType = asmProxy.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Shoulder", true);
                
                _DrawMethod = subasmType.GetMethod("Draw");
                _GetLogicalNamesMethod = subasmType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subasmType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subasmType.GetMethod("GetOutputParameters");
                // The fields are static, so every Shoulder object shares this single proxy
                // instance and these method handles.
                _subassemblyProxy = Activator.CreateInstance( subasmType );
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Compile codes on the fly
        /// </summary>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument turns on debug information, and the output goes straight to the
            // given path rather than to memory.
            System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(parameters, sourceCodes);
                // Any compiler error aborts the build with an exception, and the static
                // constructor fails with it.
                if (results.Errors.HasErrors)
                {
                    throw new System.ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
                }
            } 
        }

        public void Draw()
        {
            // A null argument array suits a parameterless method. An exception thrown inside the
            // proxy method arrives wrapped in a TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Force to define the offset and elevation target mode name
        /// </summary>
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
