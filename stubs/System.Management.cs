// Stand-in for WMI (System.Management) under Mono, with only the members QuadeTia calls.
// Win32_DiskDrive: each PHYSICALDRIVE* file in $DISKS; a volume file such as E: holds the
// name of its disk and stands for its partition and its logical disk. Size counts
// whole cylinders (255 x 63 x 512 bytes), as WMI does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal string pfad;
        internal bool istDisk;

        public object this[string name]
        {
            get
            {
                if (name == "Size")
                    return (ulong)new FileInfo(pfad).Length / 8225280 * 8225280;
                // Any name other than Size yields the file name here, unlike WMI, which throws for
                // a property the class lacks.
                return (istDisk ? @"\\.\" : "") + Path.GetFileName(pfad);
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal static ManagementObjectCollection Suchen(Func<string, bool> bedingung, bool istDisk)
        {
            return new ManagementObjectCollection(Directory.GetFiles(Environment.GetEnvironmentVariable("DISKS")).Where(bedingung)
                .OrderBy(p => p).Select(p => new ManagementObject { pfad = p, istDisk = istDisk }));
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            if (relatedClass == "Win32_DiskPartition")
                return Suchen(p => !Path.GetFileName(p).StartsWith("PHYSICALDRIVE") && File.ReadAllText(p).Trim() == Path.GetFileName(pfad), false);
            return Suchen(p => p == pfad, false);
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// The query is ignored in this stub and Get always lists the disk files, unlike WMI, which
        /// runs the query.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return ManagementObject.Suchen(p => Path.GetFileName(p).StartsWith("PHYSICALDRIVE"), true);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly IEnumerable<ManagementObject> objekte;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objekte)
        {
            this.objekte = objekte;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator { inner = objekte.GetEnumerator() };
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            internal IEnumerator<ManagementObject> inner;

            public ManagementBaseObject Current
            {
                get { return inner.Current; }
            }

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }
}
