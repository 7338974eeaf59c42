/*
 * Defines a Grasshopper component with no inputs, outputs or solve logic; its behaviour comes from
 * MigrationComponentAttributes, installed in CreateAttributes.
 */
using System;
using System.Reflection;
using Grasshopper.Kernel;
using System.Drawing;

namespace Zalbetro.code
{
    public class MigrationComponent : GH_Component
    {
        public MigrationComponent()
          : base("Migrate to Zalbetro", "Migrate",
              "Migrates a legacy Python or C# component to the new Zalbetro Custom Component.",
              "Zalbetro.Code", "Script")
        {
        }

        public override void CreateAttributes()
        {
            // Replaces the default attributes, which is where this component's interaction is
            // defined.
            m_attributes = new MigrationComponentAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No inputs needed
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No outputs needed
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No solution logic needed
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalbetro.code.Resources.migrate_icon_modern.png");
                    if (stream != null)
                    {
                        // The image is copied into a new Bitmap so it stays usable after the
                        // stream and source image are disposed.
                        using (var original = Image.FromStream(stream))
                        {
                            return new System.Drawing.Bitmap(original);
                        }
                    }
                }
                catch { }
                // A missing resource or any load failure falls through to null, leaving the
                // component without an icon.
                return null;
            }
        }

        /// <summary>
        /// This fixed GUID is how Grasshopper identifies the component type when saved documents
        /// are reopened.
        /// </summary>
        public override Guid ComponentGuid => new Guid("CA8B6D29-5FC1-4CAE-A790-2D8EFD06C139");
    }
}
