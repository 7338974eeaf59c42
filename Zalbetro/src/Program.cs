/*
 * Loads Grasshopper from a fixed Rhino 8 install path and prints the full name and public instance
 * properties, with their type names, of one Grasshopper parameter type.
 */
using System;
using System.Reflection;

class Program
{
    static void Main()
    {
        try
        {
            var asm = Assembly.LoadFrom(@"C:\Program Files\Rhino 8\Plug-ins\Grasshopper\Grasshopper.dll");
            // These dependency assemblies are loaded alongside Grasshopper so that its types and
            // their property types can resolve.
            Assembly.LoadFrom(@"C:\Program Files\Rhino 8\System\RhinoCommon.dll");
            Assembly.LoadFrom(@"C:\Program Files\Rhino 8\Plug-ins\Grasshopper\GH_IO.dll");
            // If the type is absent, t is null and the next line throws, so only the exception
            // message gets printed.
            var t = asm.GetType("Grasshopper.Kernel.Parameters.Param_ScriptVariable");
            Console.WriteLine(t.FullName);
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                Console.WriteLine($"  {p.Name} ({p.PropertyType.Name})");
            }
        }
        catch (System.Reflection.ReflectionTypeLoadException ex)
        {
            // Each loader exception is printed separately, since the outer message alone does not
            // say which types failed.
            foreach (var le in ex.LoaderExceptions)
                Console.WriteLine("LOAD ERROR: " + le.Message);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }
}
