/*
 * Contract for custom script components: console text, configuration, parameter sync from code,
 * visibility, recompute and access as a GH_Component.
 */
using Grasshopper.Kernel;

namespace Zalbetro.code
{
    public interface ICustomScriptComponent
    {
        string LastConsoleOutput { get; set; }
        ComponentConfig Config { get; set; }
        void SyncParamsFromCode();
        void ApplyVisibility();
        void ExpireSolution(bool recompute);
        Grasshopper.Kernel.GH_Component AsGHComponent();
    }
}
