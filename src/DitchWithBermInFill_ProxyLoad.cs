namespace Subassembly
{
	using System;
	using System.CodeDom.Compiler; // needed to use CompilerParameters
	using Microsoft.CSharp; // Needed to use CSharpCodeProvider
	using System.Reflection;
	using System.IO;
	using System.Windows.Forms;
    
    internal class DitchWithBermInFill
    {
        private static object _subassemblyProxy;
        private static System.Reflection.MethodInfo _DrawMethod;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
        private static System.Reflection.MethodInfo _GetInputParametersMethod;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod;

        /// <summary>
        /// Runs once per AppDomain before the first use of the class. An exception thrown here
        /// becomes a TypeInitializationException on every later use of the type.
        /// </summary>
        static DitchWithBermInFill()
        {
            // Initialize the proxy fields, to avoid exception being thrown for erroneous results.
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The proxy DLL sits beside this assembly, but the template sits beside the host
            // executable, so the two paths can be in different folders.
            var dynamicAssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var proxyAssemblyName = "4ae8f1ff46344f83b3d2a652f1e01e36_Proxy.dll";
            var proxyAssemblyPath = Path.Combine(dynamicAssemblyPath, proxyAssemblyName);
            var templatePath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            templatePath = Path.Combine(templatePath, "ProxyDllTemplate.tpl");

            // Decide if we have to compile the proxy template into DLL. 
            // The rule is that if the template file is newer than the proxy DLL, we need to recompile a new DLL.
            // or the dynamic assembly DLL doesn't exist, we need to compile a new proxy DLL.
            var compileNewProxy = false;            
            // A missing proxy forces a compile even without a template. In that case ReadAllText
            // throws and type initialization fails.
            if (!File.Exists(proxyAssemblyPath))
                compileNewProxy = true;
            else
            {
                if (File.Exists(templatePath))
                {
                    var proxyWriteTime = File.GetLastWriteTime(proxyAssemblyPath);
                    var templateWriteTime = File.GetLastWriteTime(templatePath);

                    // The comparison is strict, so equal write times keep the existing DLL.
                    if (proxyWriteTime < templateWriteTime)
                        compileNewProxy = true; // The template is newer than the proxy DLL, we need to recompile it.
                }
                // If the template is missing, we can't recompile it, so the existing proxy DLL is loaded as it is.
            }
                        
            // Compile the proxy template into DLL.
            if(compileNewProxy)
            {                
                // Load the proxy template.
                var templateCodes = File.ReadAllText(templatePath);
                // The class name substituted here must match the type name looked up in
                // InitializeMethods.
                var sourceCodes = templateCodes.Replace("%SubassemblyClassName_Proxy%", "DitchWithBermInFill");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "4ae8f1ff46344f83b3d2a652f1e01e36");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "12.0.842.0");  
                var assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                // Delete the proxy assembly file so that we can create a new one.
                if (File.Exists(proxyAssemblyPath))
                    File.Delete(proxyAssemblyPath);
                // A compile failure propagates out of the static constructor.
                CompileCodes(sourceCodes, assembliesReferenced, proxyAssemblyPath);
            }
            InitializeMethods(proxyAssemblyPath);
        }
        
        // Initialize the MethodInfo fields.
        private static void InitializeMethods(string dllFile)
        {
            // Any load or lookup failure is swallowed, leaving the fields null as set above. The
            // wrappers then throw NullReferenceException when called.
            try
            {                        
                var codeAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw instead of returning null. The proxy
                // must declare it in this namespace, not in Subassembly.
                var proxyType = codeAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DitchWithBermInFill", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");                
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                
                // The instance is created only after all lookups succeed.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception) { }
        }

        // Compile the sourceCodes into a DLL file.
        // The name DLL file is specified by outputDLLPath.
        // Throws: ApplicationException if any errors occurred during compiling.
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument turns on debug information.
            var options = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);            
            options.GenerateExecutable = false;
            using (var provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                var result = provider.CompileAssemblyFromSource(options, sourceCodes);
                if (result.Errors.HasErrors)
                {                    
                    throw new ApplicationException("Failed to compile assembly from source!" + result.Errors.ToString());
                }
            }
        }

        public void Draw()
        {
            // The argument array is null, so the proxy methods must take no parameters. Their
            // return values are discarded.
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
