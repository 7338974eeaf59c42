/*
 * Supplies the plugin metadata Grasshopper reads for this assembly: its name, its description, a
 * fixed GUID identity, no icon, an author name and an empty contact.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Zalbetro.code
{
    public class ZalbetroCodeInfo : GH_AssemblyInfo
    {
        public override string Name => "Zalbetro.code";
        public override Bitmap Icon => null;
        public override string Description => "Custom Scriptable Component with Monaco and Roslyn";
        public override Guid Id => new Guid("B5D973AB-1C34-4C21-8724-AE9A34EF91B3");
        public override string AuthorName => "Sample Studio";
        public override string AuthorContact => "";
    }
}
