// A stand-in for Windows' WMI and its SystemRestore class (root\default), which this machine lacks.
// It holds only the members that src/Program.cs calls. System Restore's state is kept in a plain
// text file, SystemRestore.txt, in the temp folder: one line a protected drive
// ("Protected<TAB>drive") and one a restore point ("RestorePoint<TAB>sequence<TAB>type<TAB>event<TAB>description").
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path)
        {
            Path = path;
        }
    }

    public class ManagementPath
    {
        internal readonly string ClassName;

        public ManagementPath(string path)
        {
            ClassName = path;
        }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Reading a property that was never set gives null in this stub, unlike the real
        /// ManagementBaseObject, which throws a ManagementException for a property name it does not
        /// have.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                properties.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                properties[propertyName] = value;
            }
        }
    }

    public class ManagementClass
    {
        // Windows answers ERROR_SERVICE_DISABLED when no drive is protected.
        private const uint ServiceDisabled = 1058;

        private static string StorePath
        {
            get
            {
                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SystemRestore.txt");
            }
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            string space = scope.Path.ToLowerInvariant();
            if (space != @"root\default" && !space.EndsWith(@"\root\default"))
            {
                throw new InvalidOperationException("Invalid namespace: " + scope.Path);
            }
            if (path.ClassName != "SystemRestore")
            {
                throw new InvalidOperationException("Invalid class: " + path.ClassName);
            }
        }

        /// <summary>
        /// This stub returns an empty object, and any property name can then be set on it; real WMI
        /// fills the object from the method's declared in-parameters and throws when an undeclared
        /// name is set.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            CheckMethod(methodName);
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            CheckMethod(methodName);
            List<string> store = File.Exists(StorePath) ? File.ReadAllLines(StorePath).ToList() : new List<string>();
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = 0u;
            if (methodName == "Enable")
            {
                string line = "Protected\t" + inParameters["Drive"];
                if (!store.Contains(line))
                {
                    store.Add(line);
                }
            }
            else if (!store.Any(l => l.StartsWith("Protected\t")))
            {
                result["ReturnValue"] = ServiceDisabled;
                return result;
            }
            else
            {
                int sequence = store.Where(l => l.StartsWith("RestorePoint\t"))
                    .Select(l => int.Parse(l.Split('\t')[1]))
                    .DefaultIfEmpty(0)
                    .Max() + 1;
                store.Add(string.Join("\t", "RestorePoint", sequence, inParameters["RestorePointType"],
                    inParameters["EventType"], inParameters["Description"]));
            }
            File.WriteAllLines(StorePath, store);
            return result;
        }

        private static void CheckMethod(string methodName)
        {
            if (methodName != "Enable" && methodName != "CreateRestorePoint")
            {
                throw new InvalidOperationException("Invalid method: " + methodName);
            }
        }
    }
}
