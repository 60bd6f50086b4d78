using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace TRPC.Tests
{
    public class ProgramTests
    {
        // Runs the built TRPC.exe under mono with its temp folder and machine registry store in a
        // fresh folder, and answers its exit code, what it printed and that folder.
        private static (int Code, string Output, string Folder) Run(params string[] args)
        {
            string exe = typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "TRPC.exe").Value!.Replace('\\', Path.DirectorySeparatorChar);
            string folder = Directory.CreateTempSubdirectory("trpc-").FullName;
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.GetFullPath(exe));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["TMPDIR"] = folder;
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            using Process process = Process.Start(start)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, folder);
        }

        [Fact]
        public void HelpPrintsUsageAndCreatesNothing()
        {
            var run = Run("/?");

            Assert.Equal(0, run.Code);
            Assert.Contains("Usage:", run.Output);
            Assert.Contains("D:\\TRPC.exe \"Manual Restore Point\"", run.Output);
            Assert.DoesNotContain("Creating Restore Point", run.Output);
            Assert.False(File.Exists(Path.Combine(run.Folder, "SystemRestore.txt")));
            Assert.False(Directory.Exists(Path.Combine(run.Folder, "registry")));
        }
    }
}
