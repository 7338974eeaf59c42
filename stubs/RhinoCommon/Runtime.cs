// Stand-in for RhinoCommon's Rhino.Runtime.PythonScript (a Python runner the host provides): Create() hands on to the
// implementation in the script-runner assembly (Rhino.Runtime.Code), which runs IronPython.
using System.Reflection;

namespace Rhino.Runtime
{
    public abstract class PythonScript
    {
        /// <summary>A new Python scope; null when no runner assembly is present.</summary>
        public static PythonScript Create()
        {
            Type impl = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Prepend(TryLoad()))
            {
                if (asm == null || asm.IsDynamic) continue;
                try { impl = asm.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(PythonScript).IsAssignableFrom(t)); } catch { }
                if (impl != null) break;
            }
            return impl == null ? null : (PythonScript)Activator.CreateInstance(impl, true);
        }
        static Assembly TryLoad() { try { return Assembly.Load("Rhino.Runtime.Code"); } catch { return null; } }
        /// <summary>Receives everything the script prints.</summary>
        public Action<string> Output { get; set; }
        public abstract bool ExecuteScript(string script);
        public abstract void SetVariable(string name, object value);
        public abstract object GetVariable(string name);
        public abstract bool ContainsVariable(string name);
    }
}
