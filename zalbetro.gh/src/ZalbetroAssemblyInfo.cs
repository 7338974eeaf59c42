using System;
using System.Linq;
using Grasshopper.Kernel;

namespace zalbetro
{
    public class ZalbetroAssemblyInfo : GH_AssemblyInfo
    {
        public override string Name => "zalbetro.gh";
        public override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var asm = typeof(ZalbetroAssemblyInfo).Assembly;
                    var resName = asm.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("zalbetro_icon.ico", StringComparison.OrdinalIgnoreCase));
                    if (resName != null)
                    {
                        using (var stream = asm.GetManifestResourceStream(resName))
                        {
                            if (stream != null)
                            {
                                using (var icon = new System.Drawing.Bitmap(stream))
                                {
                                    return new System.Drawing.Bitmap(icon);
                                }
                            }
                        }
                    }
                }
                catch { }
                return null;
            }
        }
        public override string Description => "Self-evolving AI assistant for Grasshopper.";
        public override Guid Id => new Guid("7b134d11-8e9a-4f51-b8f2-1a2b3c4d5e6f");
        public override string AuthorName => "Digitalization";
        public override string AuthorContact => "";
    }
}
