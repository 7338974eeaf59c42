using System.Net.WebSockets;
using Newtonsoft.Json.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry.Intersect;
using Grasshopper.Kernel.Special;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
    }
}
