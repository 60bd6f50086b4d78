/*
 * Creates a Windows System Restore point from the command line through the WMI SystemRestore class
 * in root\default. Main picks a branch by its arguments: "/?" prints help, no arguments uses a
 * fixed description, and exactly one argument becomes the description. Both creating branches
 * follow the same order: write SystemRestorePointCreationFrequency as zero under HKLM, pause two
 * seconds, call Enable on the system drive, then call CreateRestorePoint, stopping at the first
 * nonzero WMI result. With two or more arguments and no "/?", no branch runs and the program ends
 * without output.
 */
using System;
using System.Management;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Linq;

namespace TRPC
{
    class Program
    {
        static void Main(string[] args)
        {
            // Matches "/?" as an exact, case-sensitive argument in any position, so "a /?" also
            // shows help; the process then exits with code 0 before any registry or WMI work.
            if (args.Contains("/?"))
            {
                Console.WriteLine("\n\nThe Restore Point Creator (TRPC)");
                Console.WriteLine("Copyright (c) 2011-2013 Brightfield Software");
                Console.WriteLine("\nDescription: ");
                Console.WriteLine("\nCreates restore points that utilize the System Protection features of Windows. \nSystem protection is a feature that regularly creates and saves information \nabout your computer's system files and settings. System protection also saves \nprevious versions of files that you've modified. It saves these files in \nrestore points, which are created just before significant system events, such \nas the installation of a program or device driver.");
                Console.WriteLine("\nUsage: ");
                Console.WriteLine("\nEnter in the application name and then the description of the restore point.");
                Console.WriteLine("\nExamples: ");
                Console.WriteLine("D:\\TRPC.exe \"Manual Restore Point\"");
                Console.WriteLine("D:\\TRPC.exe RestorePoint");
                Environment.Exit(0);
            }

            if (args.Length == 0)
            {
                try
                {
                    // Writing under HKLM needs administrator rights; without them this throws, and
                    // the catch below prints the error line. A frequency of zero lifts the Windows
                    // limit on how soon another restore point may follow.
                    RegistryKey subKeySystemRestore = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore");
                    subKeySystemRestore.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);
                    Console.WriteLine("Creating Restore Point...");
                    Thread.Sleep(2000);
                    // The root of the system directory, such as "C:\", so protection is enabled on
                    // the drive Windows runs from. The separator keeps the path from being empty
                    // where SystemDirectory is (Mono), which GetPathRoot refuses.
                    string drive = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
                    // The SystemRestore WMI class lives in the root\default namespace of the local
                    // machine, not root\cimv2.
                    ManagementScope scope = new ManagementScope(@"\\localhost\root\default");
                    ManagementPath path = new ManagementPath("SystemRestore");
                    ObjectGetOptions options = new ObjectGetOptions();
                    ManagementClass systemRestore = new ManagementClass(scope, path, options);
                    // GetMethodParameters returns an object whose fields are named after Enable's
                    // parameters; they are filled by name before the call.
                    ManagementBaseObject inParams = systemRestore.GetMethodParameters("Enable");
                    // With WaitTillEnabled true, Enable returns only after protection is on, so
                    // CreateRestorePoint below does not run against a drive that is still being
                    // enabled.
                    inParams["WaitTillEnabled"] = true;
                    inParams["Drive"] = drive;
                    //Invoke static manager
                    ManagementBaseObject outParams = systemRestore.InvokeMethod("Enable", inParams, null);
                    // A nonzero ReturnValue, here and after each WMI call below, is WMI's failure code:
                    // it goes to the error line, and no success is printed.
                    if ((uint)outParams["ReturnValue"] != 0)
                    {
                        throw new InvalidOperationException();
                    }
                    // A second class object is built for CreateRestorePoint; it is reached only
                    // when Enable returned zero.
                    ManagementScope scope2 = new ManagementScope(@"\\localhost\root\default");
                    ManagementPath path2 = new ManagementPath("SystemRestore");
                    ObjectGetOptions options2 = new ObjectGetOptions();
                    ManagementClass systemRestore2 = new ManagementClass(scope2, path2, options2);
                    ManagementBaseObject inParams2 = systemRestore2.GetMethodParameters("CreateRestorePoint");

                    inParams2["Description"] = "Created by The Restore Point Creator";
                    inParams2["RestorePointType"] = 12;
                    inParams2["EventType"] = 100;

                    ManagementBaseObject outParams2 = systemRestore2.InvokeMethod("CreateRestorePoint", inParams2, null);
                    if ((uint)outParams2["ReturnValue"] != 0)
                    {
                        throw new InvalidOperationException();
                    }
                    // Printed only after CreateRestorePoint returned zero.
                    Console.WriteLine("Restore Point Is Being Created!");
                }
                catch
                {
                    // Every exception in the try lands here, whether from the registry write, a
                    // WMI call, the uint cast of ReturnValue or the explicit throws; the message
                    // gives no detail about which step failed.
                    Console.WriteLine("Error creating restore point!");
                }
                // Exit is needed because zero arguments also satisfy the Length < 2 test below, so
                // without it the program would go on into the one-argument branch and read
                // args[0], which does not exist.
                Environment.Exit(0);
            }

            // Zero arguments exit above, so this branch runs for exactly one argument: TRPC.exe
            // "Manual Restore Point" gives the description "Manual Restore Point".
            if (args.Length < 2)
            {
                try
                {
                    Console.WriteLine("Creating Restore Point...");
                    RegistryKey subKeySystemRestore = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore");
                    subKeySystemRestore.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);
                    Thread.Sleep(2000);
                    string drive = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
                    ManagementScope scope = new ManagementScope(@"\\localhost\root\default");
                    ManagementPath path = new ManagementPath("SystemRestore");
                    ObjectGetOptions options = new ObjectGetOptions();
                    ManagementClass systemRestore = new ManagementClass(scope, path, options);
                    ManagementBaseObject inParams = systemRestore.GetMethodParameters("Enable");
                    inParams["WaitTillEnabled"] = true;
                    inParams["Drive"] = drive;
                    //Invoke static manager
                    ManagementBaseObject outParams = systemRestore.InvokeMethod("Enable", inParams, null);
                    if ((uint)outParams["ReturnValue"] != 0)
                    {
                        throw new InvalidOperationException();
                    }
                    ManagementScope scope2 = new ManagementScope(@"\\localhost\root\default");
                    ManagementPath path2 = new ManagementPath("SystemRestore");
                    ObjectGetOptions options2 = new ObjectGetOptions();
                    ManagementClass systemRestore2 = new ManagementClass(scope2, path2, options2);
                    ManagementBaseObject inParams2 = systemRestore2.GetMethodParameters("CreateRestorePoint");
                    // The single argument replaces the fixed description used in the no-argument
                    // branch; every other parameter matches that branch.
                    inParams2["Description"] = args[0];
                    inParams2["RestorePointType"] = 12;
                    inParams2["EventType"] = 100;
                    ManagementBaseObject outParams2 = systemRestore2.InvokeMethod("CreateRestorePoint", inParams2, null);
                    if ((uint)outParams2["ReturnValue"] != 0)
                    {
                        throw new InvalidOperationException();
                    }
                    Console.WriteLine("Restore Point Is Being Created!");
                }
                catch
                {
                    // No Exit follows this branch; Main returns normally, so the exit code is 0
                    // whether or not the restore point was created.
                    Console.WriteLine("Error creating restore point!");
                }
            }
        }
    }
}
