/*
 * Loads the Grasshopper assemblies from the Rhino 7 plug-in folder, or from the Rhino 8 folder
 * when the first is missing. It then creates the C# script component by reflection, writes a fixed
 * string into its CodeInput property when one exists, and prints the component's GH_Archive XML.
 * Any exception along the way is printed instead.
 */
using System;
using System.Reflection;

namespace Inspector
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string grasshopperPath = @"C:\Program Files\Rhino 7\Plug-ins\Grasshopper";
                if (!System.IO.Directory.Exists(grasshopperPath))
                {
                    // The Rhino 8 folder is not checked; if it is missing too, LoadFrom throws and
                    // the catch prints the error.
                    grasshopperPath = @"C:\Program Files\Rhino 8\Plug-ins\Grasshopper";
                }

                Assembly.LoadFrom(System.IO.Path.Combine(grasshopperPath, "Grasshopper.dll"));
                Assembly.LoadFrom(System.IO.Path.Combine(grasshopperPath, "GH_IO.dll"));
                Assembly scriptComponents = Assembly.LoadFrom(System.IO.Path.Combine(grasshopperPath, "Components", "ScriptComponents.dll"));

                Type csType = scriptComponents.GetType("ScriptComponents.Component_CSNET_Script");
                object csInstance = Activator.CreateInstance(csType);

                PropertyInfo p = csType.GetProperty("CodeInput", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null)
                {
                    p.SetValue(csInstance, "MY_CS_CODE");
                }

                GH_IO.Serialization.GH_Archive arch = new GH_IO.Serialization.GH_Archive();
                // The as cast gives null when the component does not implement GH_ISerializable.
                arch.AppendObject(csInstance as GH_IO.GH_ISerializable, "Component");
                string xml = arch.Serialize_Xml();

                Console.WriteLine("C# Script XML:");
                Console.WriteLine(xml);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
