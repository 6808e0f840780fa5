/*
 * Checks how the subassembly builds and uses its proxy from ProxyDllTemplate.tpl. CopyHost gives
 * each test a temporary copy of the host's build output with no proxy DLL, so the first run must
 * compile one. RunHost starts Host.exe under mono with the method names to call and returns the
 * exit code, standard output and standard error. The tests then check the printed lines, the proxy
 * file and how the template's timestamp decides on a rebuild.
 */
namespace Subassembly.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using Xunit;

    // Each case runs the stand-in host under mono in a fresh copy of its output folder,
    // since the subassembly compiles its proxy once a process, in its static constructor.
    public class ProxyLoadTests
    {
        /// <summary>
        /// Text each proxy method prints after its own name, so the expected line is the method
        /// name followed by this.
        /// </summary>
        private const string Names = " DitchWithBermInFill 4ae8f1ff46344f83b3d2a652f1e01e36.xaml 12.0.842.0";
        private const string ProxyName = "4ae8f1ff46344f83b3d2a652f1e01e36_Proxy.dll";

        private static string CopyHost()
        {
            var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Goes four levels up from the test output folder, for example tests/bin/Debug/net8.0,
            // then into stubs/host/bin, the same configuration folder (Debug) and net48.
            var hostOutput = Path.Combine(testOutput.FullName, "../../../../stubs/host/bin", testOutput.Parent!.Name, "net48");
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in Directory.GetFiles(hostOutput))
                if (!file.EndsWith(ProxyName))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        private static (int ExitCode, string Output, string Error) RunHost(string folder, params string[] calls)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(folder, "Host.exe"));
            foreach (var call in calls)
                start.ArgumentList.Add(call);
            using var host = Process.Start(start)!;
            // Standard output is read in the background while standard error is read to the end,
            // so neither pipe can fill and stall the host.
            var output = host.StandardOutput.ReadToEndAsync();
            var error = host.StandardError.ReadToEnd();
            host.WaitForExit();
            return (host.ExitCode, output.Result, error);
        }

        [Fact]
        public void EachCallReachesTheProxyMethodOfTheSameName()
        {
            var folder = CopyHost();
            var run = RunHost(folder);
            Assert.Equal(0, run.ExitCode);
            // With no arguments the host calls these four methods in this order, and each prints
            // one line.
            Assert.Equal(new[] { "GetLogicalNames" + Names, "GetInputParameters" + Names, "GetOutputParameters" + Names, "Draw" + Names },
                run.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.True(File.Exists(Path.Combine(folder, ProxyName)));
        }

        [Fact]
        public void TheProxyIsRebuiltOnlyWhenTheTemplateIsNewer()
        {
            var folder = CopyHost();
            var template = Path.Combine(folder, "ProxyDllTemplate.tpl");
            Assert.Equal("Draw" + Names + "\n", RunHost(folder, "Draw").Output);
            // The proxy built from this edited template would print "Drawn", which shows whether a
            // run rebuilt it.
            File.WriteAllText(template, File.ReadAllText(template).Replace("\"Draw \"", "\"Drawn \""));
            var proxyWriteTime = File.GetLastWriteTime(Path.Combine(folder, ProxyName));

            // The template is older than the proxy, so the existing proxy is kept.
            File.SetLastWriteTime(template, proxyWriteTime.AddMinutes(-1));
            Assert.Equal("Draw" + Names + "\n", RunHost(folder, "Draw").Output);

            File.SetLastWriteTime(template, proxyWriteTime.AddMinutes(1));
            Assert.Equal("Drawn" + Names + "\n", RunHost(folder, "Draw").Output);

            // Once a proxy exists, a missing template still leaves it usable.
            File.Delete(template);
            Assert.Equal("Drawn" + Names + "\n", RunHost(folder, "Draw").Output);
        }

        [Fact]
        public void ARunFailsOnATemplateThatDoesNotCompileOrIsMissing()
        {
            var folder = CopyHost();
            var template = Path.Combine(folder, "ProxyDllTemplate.tpl");
            File.WriteAllText(template, "not C#");
            var run = RunHost(folder, "Draw");
            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Failed to compile assembly from source!", run.Error);

            // This copy holds no proxy, so the run cannot fall back on one.
            File.Delete(template);
            run = RunHost(folder, "Draw");
            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("ProxyDllTemplate.tpl", run.Error);
        }
    }
}
