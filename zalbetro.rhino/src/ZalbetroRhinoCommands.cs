/*
 * Adds two more Rhino commands, ZalbetroRhino and RhinoCopilot, that do what the Zalbetro command
 * does: open the sidebar panel found by ZalbetroPanel's type GUID and log which command opened it.
 * Neither uses the document or run mode.
 */
using System;
using Rhino;
using Rhino.Commands;
using System.Runtime.InteropServices;

namespace zalbetro
{
    [Guid("D836E214-E48F-4B60-84E3-CE4C08B0CD00")]
    public class ZalbetroRhinoCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "ZalbetroRhino";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.UI.Panels.OpenPanel(typeof(ZalbetroPanel).GUID);
            Rhino.RhinoApp.WriteLine("zalbetro.rhino: Panel opened in sidebar via ZalbetroRhino command.");
            return Result.Success;
        }
    }

    /// <summary>
    /// This GUID identifies the command to Rhino, so it must differ from every other command's
    /// GUID.
    /// </summary>
    [Guid("A5B6C7D8-E9F0-4123-A456-7890ABCDEF12")]
    public class RhinoCopilotCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "RhinoCopilot";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.UI.Panels.OpenPanel(typeof(ZalbetroPanel).GUID);
            Rhino.RhinoApp.WriteLine("zalbetro.rhino: Panel opened in sidebar via RhinoCopilot command.");
            return Result.Success;
        }
    }
}
