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
        // Runs the built TRPC.exe under mono with its temp folder and, unless another is given, its
        // machine registry store in a fresh folder, and answers its exit code, what it printed and
        // that folder.
        private static (int Code, string Output, string Folder) Run(string[] args, string? registry = null)
        {
            // The exe path comes from an assembly metadata entry keyed "TRPC.exe". Single throws
            // if that entry is missing or repeated, and backslashes become the platform separator
            // so a Windows-style path still resolves.
            string exe = typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "TRPC.exe").Value!.Replace('\\', Path.DirectorySeparatorChar);
            string folder = Directory.CreateTempSubdirectory("trpc-").FullName;
            // Only standard output is redirected, and standard error goes to the test runner's own
            // stream.
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.GetFullPath(exe));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["TMPDIR"] = folder;
            // By default the registry lives in folder/registry, which appears only if the program
            // writes to it, as the help test relies on.
            start.Environment["MONO_REGISTRY_PATH"] = registry ?? Path.Combine(folder, "registry");
            using Process process = Process.Start(start)!;
            // Reading to the end before WaitForExit keeps a full output pipe from stalling the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, folder);
        }

        // The restore points the stand-in stored, each split into its fields.
        private static string[][] RestorePoints(string folder)
        {
            string store = Path.Combine(folder, "SystemRestore.txt");
            return File.Exists(store)
                ? File.ReadAllLines(store).Where(l => l.StartsWith("RestorePoint\t")).Select(l => l.Split('\t')).ToArray()
                : new string[0][];
        }

        [Fact]
        public void HelpPrintsUsageAndCreatesNothing()
        {
            var run = Run(new[] { "/?" });

            Assert.Equal(0, run.Code);
            Assert.Contains("Usage:", run.Output);
            Assert.Contains("D:\\TRPC.exe \"Manual Restore Point\"", run.Output);
            Assert.DoesNotContain("Creating Restore Point", run.Output);
            Assert.False(File.Exists(Path.Combine(run.Folder, "SystemRestore.txt")));
            // No registry folder means the program wrote nothing to the machine store for help.
            Assert.False(Directory.Exists(Path.Combine(run.Folder, "registry")));
        }

        [Fact]
        public void NoArgumentCreatesDefaultRestorePoint()
        {
            var run = Run(new string[0]);

            Assert.Contains("Restore Point Is Being Created!", run.Output);
            // This is the file in which mono's registry emulation keeps the values of the
            // SystemRestore key under LocalMachine.
            string values = File.ReadAllText(Path.Combine(run.Folder, "registry", "LocalMachine", "software", "microsoft",
                "windows nt", "currentversion", "systemrestore", "values.xml"));
            Assert.Matches("name=\"SystemRestorePointCreationFrequency\"\\s+type=\"int\">0<", values);
            Assert.Contains("Protected\t/", File.ReadAllLines(Path.Combine(run.Folder, "SystemRestore.txt")));
            string[] point = Assert.Single(RestorePoints(run.Folder));
            // The range 2..4 takes fields 2 and 3, the restore point type and the event type.
            Assert.Equal(new[] { "12", "100" }, point[2..4]);
            Assert.StartsWith("Created by", point[4]);
        }

        [Fact]
        public void OneArgumentBecomesTheDescription()
        {
            var run = Run(new[] { "Manual Restore Point" });

            Assert.Contains("Restore Point Is Being Created!", run.Output);
            Assert.Equal("Manual Restore Point", Assert.Single(RestorePoints(run.Folder))[4]);
        }

        [Fact]
        public void UnwritableMachineStorePrintsErrorAndStoresNothing()
        {
            // A store below a regular file can't be made, as HKLM can't be written without elevation.
            var run = Run(new[] { "Manual Restore Point" }, Path.Combine(Path.GetTempFileName(), "registry"));

            Assert.Contains("Error creating restore point!", run.Output);
            Assert.DoesNotContain("Restore Point Is Being Created!", run.Output);
            // The failed registry write must come before any restore point is stored, so the run
            // folder holds none.
            Assert.Empty(RestorePoints(run.Folder));
        }
    }
}
