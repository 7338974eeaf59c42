/*
 * Holds one script's settings as a JSON-serializable object: its language, its source text, and
 * four lists of port names. The defaults describe a C# script with inputs x and y and outputs out
 * and a.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalbetro.code
{
    public class ComponentConfig
    {
        [JsonProperty("language")] public string Language { get; set; } = "csharp";
        /// <summary>
        /// The default template's RunScript takes x and y and assigns a, which matches the default
        /// input names and one of the default output names.
        /// </summary>
        [JsonProperty("code")] public string Code { get; set; } = "// Grasshopper Script Instance\n#region Usings\nusing System;\nusing System.Linq;\nusing System.Collections;\nusing System.Collections.Generic;\nusing System.Drawing;\n\nusing Rhino;\nusing Rhino.Geometry;\n\nusing Grasshopper;\nusing Grasshopper.Kernel;\nusing Grasshopper.Kernel.Data;\nusing Grasshopper.Kernel.Types;\n#endregion\n\npublic class Script_Instance : GH_ScriptInstance\n{\n    #region Notes\n    /* \n      Members:\n        RhinoDoc RhinoDocument\n        GH_Document GrasshopperDocument\n        IGH_Component Component\n        int Iteration\n\n      Methods (Virtual & overridable):\n        Print(string text)\n        Print(string format, params object[] args)\n        Reflect(object obj)\n        Reflect(object obj, string method_name)\n    */\n    #endregion\n\n    private void RunScript(object x, object y, ref object a)\n    {\n        // Write your logic here\n        a = null;\n    }\n}";
        /// <summary>
        /// Replace makes Newtonsoft swap in the deserialized list instead of appending to the
        /// default one. For example, JSON ["p"] yields ["p"], not ["x","y","p"]. The same setting
        /// on the three lists below has the same effect.
        /// </summary>
        [JsonProperty("globalInputs", ObjectCreationHandling = ObjectCreationHandling.Replace)] public List<string> GlobalInputs { get; set; } = new List<string> { "x", "y" };
        [JsonProperty("globalOutputs", ObjectCreationHandling = ObjectCreationHandling.Replace)] public List<string> GlobalOutputs { get; set; } = new List<string> { "out", "a" };
        [JsonProperty("visibleInputs", ObjectCreationHandling = ObjectCreationHandling.Replace)] public List<string> VisibleInputs { get; set; } = new List<string> { "x", "y" };
        [JsonProperty("visibleOutputs", ObjectCreationHandling = ObjectCreationHandling.Replace)] public List<string> VisibleOutputs { get; set; } = new List<string> { "out", "a" };
    }
}
