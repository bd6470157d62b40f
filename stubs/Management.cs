// Stand-in for WMI (System.Management), which Mono does not implement. It answers only
// "select * from Win32_ComputerSystemProduct": one instance whose IdentifyingNumber is the machine's
// product serial, read from product_serial in /sys/class/dmi/id (or in the folder DMI_ID_DIR names).
// With no such file, or for any other class, the collection is empty.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            string dmiDir = Environment.GetEnvironmentVariable("DMI_ID_DIR") ?? "/sys/class/dmi/id";
            string serialPath = Path.Combine(dmiDir, "product_serial");
            if (queryString.Trim().EndsWith(" from Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase)
                && File.Exists(serialPath))
            {
                objects.Add(new ManagementObject(new PropertyData("IdentifyingNumber", File.ReadAllText(serialPath).TrimEnd())));
            }
            return objects;
        }
    }

    public class ManagementObject
    {
        public ManagementObject(params PropertyData[] properties)
        {
            Properties = properties;
        }

        public PropertyData[] Properties { get; private set; }
    }

    public class PropertyData
    {
        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}
