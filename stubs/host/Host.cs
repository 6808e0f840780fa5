// Stands in for Civil 3D: loads the subassembly as the host does and calls its methods by name.
namespace Host
{
	using System;
	using System.IO;
	using System.Reflection;

    internal class Program
    {
        static void Main(string[] calls)
        {
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var subassemblyType = Assembly.LoadFrom(Path.Combine(folder, "DitchWithBermInFill.dll")).GetType("Subassembly.DitchWithBermInFill", true);
            var subassembly = Activator.CreateInstance(subassemblyType);
            if (calls.Length == 0)
                calls = new string[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
            foreach (var call in calls)
                subassemblyType.GetMethod(call).Invoke(subassembly, null);
        }
    }
}
