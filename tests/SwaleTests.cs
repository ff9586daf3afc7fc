using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each case runs Host.exe under mono in a process of its own, as Swale's static constructor runs
    /// once a process; the host's folder (Host.exe, template) is kept apart from the plug-in's.
    /// </summary>
    public class SwaleTests : IDisposable
    {
        private const string Names = " d86fdae9b2ee4b938c938d948d855e39 13.4.1358.0";
        private static readonly string _built = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string _text = File.ReadAllText(Path.Combine(_built, "ProxyDllTemplate.tpl"));
        /// <summary>
        /// A fresh folder per instance keeps cases from seeing each other's proxy or template.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _host;
        private readonly string _template;
        private readonly string _library;

        public SwaleTests()
        {
            _host = Directory.CreateDirectory(Path.Combine(_root, "host")).FullName;
            Directory.CreateDirectory(Path.Combine(_root, "plugin"));
            File.Copy(Path.Combine(_built, "Host.exe"), Path.Combine(_host, "Host.exe"));
            File.Copy(Path.Combine(_built, "Subassembly.dll"), Path.Combine(_root, "plugin", "Subassembly.dll"));
            _template = Path.Combine(_host, "ProxyDllTemplate.tpl");
            _library = Path.Combine(_root, "plugin", "d86fdae9b2ee4b938c938d948d855e39_Proxy.dll");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>Runs the host; returns its exit code, standard output and standard error.</summary>
        private Tuple<int, string, string> Run()
        {
            // Both paths are relative to the working directory set on the next line.
            ProcessStartInfo start = new ProcessStartInfo("mono", "host/Host.exe plugin/Subassembly.dll");
            start.WorkingDirectory = _root;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill and block the child while the other is drained.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output, error.Result);
            }
        }

        private static void AssertFailsAtFirstCall(Tuple<int, string, string> run)
        {
            Assert.NotEqual(0, run.Item1);
            Assert.Contains("NullReferenceException", run.Item3);
            Assert.Contains("Subassembly.Swale.Draw", run.Item3);
            // Load failures must show at the first forwarded call, not as a failure of the static
            // constructor.
            Assert.DoesNotContain("TypeInitializationException", run.Item3);
        }

        [Fact]
        public void FirstLoadCompilesTheProxyAndForwardsTheFourCalls()
        {
            File.WriteAllText(_template, _text);
            Tuple<int, string, string> run = Run();

            Assert.Equal(0, run.Item1);
            Assert.Equal("Draw" + Names + "\nGetLogicalNames" + Names + "\nGetInputParameters" + Names
                + "\nGetOutputParameters" + Names + "\n", run.Item2);
            Assert.True(File.Exists(_library));
            // The proxy is written beside the plug-in, never in the host's folder.
            Assert.False(File.Exists(Path.Combine(_host, Path.GetFileName(_library))));
        }

        [Fact]
        public void ANewerTemplateRebuildsTheProxyAndAnOlderOrMissingOneDoesNot()
        {
            File.WriteAllText(_template, _text);
            Run();
            DateTime built = File.GetLastWriteTime(_library);
            File.WriteAllText(_template, _text.Replace("\"Draw\"", "\"Redraw\""));

            // One hour before the proxy's time makes the template older, so the existing proxy is
            // reused and its output still starts with "Draw".
            File.SetLastWriteTime(_template, built.AddHours(-1));
            Assert.StartsWith("Draw" + Names, Run().Item2);
            File.SetLastWriteTime(_template, built.AddHours(1));
            Assert.StartsWith("Redraw" + Names, Run().Item2);
            // With the template gone, the proxy built from the newer template remains in use.
            File.Delete(_template);
            Assert.StartsWith("Redraw" + Names, Run().Item2);
        }

        [Fact]
        public void LoadFailuresSurfaceAtTheFirstCallAndCompileErrorsAreReported()
        {
            // Neither library nor template.
            AssertFailsAtFirstCall(Run());

            // A newer template that does not compile.
            File.WriteAllText(_template, _text);
            Run();
            // Dropping the closing parenthesis makes the template fail to compile.
            File.WriteAllText(_template, _text.Replace("Draw()", "Draw("));
            File.SetLastWriteTime(_template, File.GetLastWriteTime(_library).AddHours(1));
            Tuple<int, string, string> run = Run();
            Assert.NotEqual(0, run.Item1);
            Assert.Contains("Failed to compile assembly from source!", run.Item3);
            Assert.Matches(@"error CS\d{4}", run.Item3);
            // After a failed compile, no proxy library is expected at all.
            Assert.False(File.Exists(_library));
        }
    }
}
