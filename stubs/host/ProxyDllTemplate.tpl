// Stands in for the ProxyDllTemplate.tpl that Civil 3D installs beside its executable.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
	using System;

    public class %SubassemblyClassName_Proxy%
    {
        private const string Names = "%SubassemblyClassName_Proxy% %XamlFileName_Proxy%.xaml %Version_Proxy%";

        public void Draw() { Console.WriteLine("Draw " + Names); }

        public void GetLogicalNames() { Console.WriteLine("GetLogicalNames " + Names); }

        public void GetInputParameters() { Console.WriteLine("GetInputParameters " + Names); }

        public void GetOutputParameters() { Console.WriteLine("GetOutputParameters " + Names); }
    }
}
