// Stand-in for Grasshopper's component server and add-on loading (Grasshopper.Kernel): every document object
// type in the loaded assemblies (this stand-in's params and special objects, and the add-ons' components)
// becomes a proxy that creates real instances; add-ons describe themselves through GH_AssemblyInfo.
using System.Drawing;
using System.Reflection;

namespace Grasshopper.Kernel
{
    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        GH_ObjectType Kind { get; }
        bool Obsolete { get; }
        GH_Exposure Exposure { get; }
        Type Type { get; }
        string Location { get; }
        Guid LibraryGuid { get; }
        Bitmap Icon { get; }
        IGH_DocumentObject CreateInstance();
    }

    /// <summary>A loaded document-object type, described by one instance of it.</summary>
    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(Type type, IGH_DocumentObject sample)
        {
            Type = type;
            Guid = sample.ComponentGuid;
            Desc = new GH_InstanceDescription(sample);
            Obsolete = sample.Obsolete;
            Exposure = sample.Exposure;
            Icon = sample.Icon_24x24;
        }
        public Guid Guid { get; }
        public IGH_InstanceDescription Desc { get; }
        /// <summary>
        /// Kind is always CompiledObject in this stub, unlike Grasshopper, which also gives proxies
        /// for user objects.
        /// </summary>
        public GH_ObjectType Kind => GH_ObjectType.CompiledObject;
        public bool Obsolete { get; }
        public GH_Exposure Exposure { get; }
        public Type Type { get; }
        public string Location => Type.Assembly.Location;
        public Guid LibraryGuid => Instances.ComponentServer.FindAssembly(Guid)?.Id ?? Guid.Empty;
        public Bitmap Icon { get; }
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
        public override string ToString() => $"{Desc.Name} ({Desc.Category}/{Desc.SubCategory})";
    }

    /// <summary>Finds document-object types in the loaded assemblies that reference Grasshopper (and in itself).</summary>
    public class GH_ComponentServer
    {
        List<IGH_ObjectProxy> m_proxies;
        int m_seen;

        public List<IGH_ObjectProxy> ObjectProxies { get { Refresh(); return m_proxies; } }

        void Refresh()
        {
            // Object types are taken only from assemblies already loaded into the app domain,
            // unlike Grasshopper, which loads add-on files from its component folders.
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            if (m_proxies != null && asms.Length == m_seen) return;
            m_seen = asms.Length;
            var list = new List<IGH_ObjectProxy>();
            var ids = new HashSet<Guid>();
            foreach (var a in asms.Where(IsAddOn))
                foreach (var t in Types(a))
                {
                    if (t.IsAbstract || t.IsGenericTypeDefinition || !t.IsPublic || !typeof(IGH_DocumentObject).IsAssignableFrom(t)
                        || t.GetConstructor(Type.EmptyTypes) == null) continue;
                    try
                    {
                        var sample = (IGH_DocumentObject)Activator.CreateInstance(t);
                        if (ids.Add(sample.ComponentGuid)) list.Add(new GH_ObjectProxy(t, sample));
                    }
                    catch { }
                }
            m_proxies = list;
        }

        static bool IsAddOn(Assembly a)
        {
            if (a.IsDynamic) return false;
            if (a == typeof(GH_ComponentServer).Assembly) return true;
            try { return a.GetReferencedAssemblies().Any(n => n.Name == "Grasshopper"); } catch { return false; }
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch { return Type.EmptyTypes; }
        }

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => ObjectProxies.FirstOrDefault(p => p.Guid == id);
        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();
        /// <summary>
        /// The ignoreWhitespace flag is ignored in this stub, so names differing only in spaces
        /// don't match, unlike Grasshopper, which honours the flag.
        /// </summary>
        public IGH_ObjectProxy FindObjectByName(string name, bool ignoreWhitespace, bool ignoreCapitalization) =>
            ObjectProxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, ignoreCapitalization ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        /// <summary>The add-on (its GH_AssemblyInfo) that holds the component with this id.</summary>
        public GH_AssemblyInfo FindAssembly(Guid componentId)
        {
            var asm = EmitObjectProxy(componentId)?.Type.Assembly;
            if (asm == null) return null;
            var t = Types(asm).FirstOrDefault(x => x.IsSubclassOf(typeof(GH_AssemblyInfo)) && !x.IsAbstract);
            var info = t != null ? (GH_AssemblyInfo)Activator.CreateInstance(t) : new GH_AssemblyInfo();
            info.m_assembly = asm;
            return info;
        }
        public List<GH_AssemblyInfo> Libraries =>
            ObjectProxies.Select(p => p.Type.Assembly).Distinct().Select(a => FindAssembly(ObjectProxies.First(p => p.Type.Assembly == a).Guid)).ToList();
    }

    /// <summary>An add-on's description of itself.</summary>
    public class GH_AssemblyInfo
    {
        internal Assembly m_assembly;
        public virtual string Name => m_assembly?.GetName().Name ?? "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string Version => m_assembly?.GetName().Version.ToString() ?? "";
        public string Location => (m_assembly ?? GetType().Assembly).Location;
        public Assembly Assembly => m_assembly ?? GetType().Assembly;
    }

    /// <summary>Runs first when an add-on loads (the host calls PriorityLoad).</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}
