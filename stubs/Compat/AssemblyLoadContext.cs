// Stand-in for System.Runtime.Loader.AssemblyLoadContext (not in .NET Framework / Mono): a context loads
// assemblies from bytes and asks Load(AssemblyName) first when one of them needs a dependency.
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System.Runtime.Loader;

public class AssemblyLoadContext
{
	static readonly List<AssemblyLoadContext> Contexts = new();
	readonly List<Assembly> _loaded = new();

	public string? Name { get; }
	public bool IsCollectible { get; }

	public AssemblyLoadContext(string? name, bool isCollectible = false)
	{
		Name = name;
		IsCollectible = isCollectible;
		lock (Contexts) Contexts.Add(this);
		AppDomain.CurrentDomain.AssemblyResolve += Resolve;
	}

	protected virtual Assembly? Load(AssemblyName assemblyName) => null;

	public Assembly LoadFromStream(Stream assembly) => LoadFromStream(assembly, null);

	public Assembly LoadFromStream(Stream assembly, Stream? assemblySymbols)
	{
		var raw = ReadAll(assembly);
		var asm = assemblySymbols == null ? Assembly.Load(raw) : Assembly.Load(raw, ReadAll(assemblySymbols));
		lock (_loaded) _loaded.Add(asm);
		return asm;
	}

	public IEnumerable<Assembly> Assemblies { get { lock (_loaded) return _loaded.ToArray(); } }

	public void Unload()
	{
		AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
		lock (Contexts) Contexts.Remove(this);
	}

	// A dependency asked for by an assembly of this context: Load(AssemblyName) first, then the
	// assemblies this context loaded itself.
	Assembly? Resolve(object? sender, ResolveEventArgs e)
	{
		if (e.RequestingAssembly != null && !Assemblies.Contains(e.RequestingAssembly)) return null;
		var name = new AssemblyName(e.Name);
		var hit = Load(name);
		if (hit != null) return hit;
		foreach (var a in Assemblies)
			if (AssemblyName.ReferenceMatchesDefinition(name, a.GetName())) return a;
		return null;
	}

	static byte[] ReadAll(Stream s)
	{
		using var ms = new MemoryStream();
		s.CopyTo(ms);
		return ms.ToArray();
	}
}
