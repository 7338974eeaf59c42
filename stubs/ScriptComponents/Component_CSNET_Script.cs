// Stand-in for the host's legacy C# script component: it keeps its code (CodeInput) and its script variables, and
// writes and reads them through GH_Archive; it runs nothing (the host's script engine is not rebuilt).
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace ScriptComponents;

public class Component_CSNET_Script : GH_Component
{
    public Component_CSNET_Script() : base("C# Script", "C#", "Legacy C# script component", "Maths", "Script") { }

    public string CodeInput { get; set; } = "";

    public override Guid ComponentGuid => new("5b1e4c33-7a2f-4d0e-9c61-2f8a0d9e4b17");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        foreach (var name in new[] { "x", "y" })
            pManager.AddParameter(new Param_ScriptVariable { Name = name, NickName = name, Description = "Script variable " + name, Access = GH_ParamAccess.item, Optional = true, TypeHint = new TypeHint("double") });
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("out", "out", "Console output", GH_ParamAccess.item);
        pManager.AddGenericParameter("A", "A", "Output A", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA) { }

    public override bool Write(GH_IWriter writer)
    {
        writer.SetString("CodeInput", CodeInput);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        if (reader.ItemExists("CodeInput")) CodeInput = reader.GetString("CodeInput");
        return base.Read(reader);
    }
}

/// <summary>The type hint of a legacy script variable: the C# type its values are cast to.</summary>
public class TypeHint(string typeName) : IGH_TypeHint
{
    public Guid HintID => new("9f3c2a71-0b6d-4e58-a2c4-71d0e8b5f3a6");
    public string TypeName => typeName;
    public bool Cast(object data, out object target)
    {
        target = data is Grasshopper.Kernel.Types.IGH_Goo g ? g.ScriptVariable() : data;
        if (typeName == "double" && target is IConvertible) target = Convert.ToDouble(target);
        return true;
    }
}
