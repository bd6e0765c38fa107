using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ShoulderTests
    {
        private const string Library = "641317e3c9d145ba9a6b0b959b87e8fb.dll";
        private readonly string _libraryFolder = NewFolder();
        private readonly string _hostFolder = NewFolder();

        public ShoulderTests()
        {
            File.Copy(Built(Library), Path.Combine(_libraryFolder, Library));
            File.Copy(Built("Host.exe"), Path.Combine(_hostFolder, "Host.exe"));
            // The template sits beside Host.exe, the host's working directory, while the proxy is
            // expected beside the library.
            File.Copy(Built("ProxyDllTemplate.tpl"), Template);
        }

        private string Template { get { return Path.Combine(_hostFolder, "ProxyDllTemplate.tpl"); } }
        private string Proxy { get { return Path.Combine(_libraryFolder, "641317e3c9d145ba9a6b0b959b87e8fb_Proxy.dll"); } }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        private static string Built(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        // Shoulder builds and loads its proxy once a process, so each run is a host process of its own.
        private int RunHost(out string output, out string error)
        {
            // Quoting the library path keeps it one argument even if the temporary path has
            // spaces; the class name is the second argument.
            var start = new ProcessStartInfo("mono", "Host.exe \"" + Path.Combine(_libraryFolder, Library) + "\" Subassembly.Shoulder")
            {
                WorkingDirectory = _hostFolder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process host = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so a full pipe on
                // either side cannot stall the child.
                var errorRead = host.StandardError.ReadToEndAsync();
                output = host.StandardOutput.ReadToEnd();
                error = errorRead.Result;
                host.WaitForExit();
                return host.ExitCode;
            }
        }

        [Fact]
        public void TheHostsFourCallsReachTheProxyBuiltFromTheTemplate()
        {
            string output, error;
            Assert.Equal(0, RunHost(out output, out error));
            // Each expected line is a call name followed by this suffix, in the host's call order.
            string filled = ": Shoulder 641317e3c9d145ba9a6b0b959b87e8fb 13.3.854.0";
            Assert.Equal(new[] { "GetLogicalNames" + filled, "GetInputParameters" + filled, "GetOutputParameters" + filled, "Draw" + filled },
                output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.True(File.Exists(Proxy));
        }

        [Fact]
        public void TheProxyIsKeptUntilTheTemplateIsNewerOrMissing()
        {
            string output, error;
            RunHost(out output, out error);
            File.WriteAllText(Template, File.ReadAllText(Template).Replace("(\"Draw\")", "(\"Changed\")"));
            // Setting the template an hour older than the proxy means the edited template is
            // ignored, so Draw still appears.
            File.SetLastWriteTime(Template, File.GetLastWriteTime(Proxy).AddHours(-1));
            Assert.Equal(0, RunHost(out output, out error));
            Assert.Contains("Draw: Shoulder", output);

            File.SetLastWriteTime(Template, File.GetLastWriteTime(Proxy).AddHours(1));
            Assert.Equal(0, RunHost(out output, out error));
            Assert.Contains("Changed: Shoulder", output);
            Assert.DoesNotContain("Draw: Shoulder", output);

            // With the template gone, the proxy built from the edited template is still used.
            File.Delete(Template);
            Assert.Equal(0, RunHost(out output, out error));
            Assert.Contains("Changed: Shoulder", output);
        }

        [Fact]
        public void ATemplateThatDoesNotCompileIsReported()
        {
            File.WriteAllText(Template, "this is not C#");
            string output, error;
            Assert.Equal(1, RunHost(out output, out error));
            // The host catches the exception and writes it to stderr, so the message is checked
            // there.
            Assert.Contains("Failed to compile assembly from source!", error);
        }
    }
}
