/*
 * Defines a Bella sky dome environment for Rhino whose settings are stored as content fields and
 * copied onto a Bella node at render time. The constructor registers the fields, Rhino builds the
 * panel from them automatically, and GetChildSlotParameter turns the lower-dome integer into a
 * combo box. WriteNode reads the current field values, using the private defaults when a field is
 * missing, and writes them to a node only if that node is of type skyDome.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using bella;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.UI;
using Orientation = Eto.Forms.Orientation;

#pragma warning disable IDE1006 

namespace bella_rhino
{
    /// <summary>
    /// The Guid attribute is the content's identity: ContentId reads it back by reflection, and
    /// IsCompatible offers the environment only to the renderer whose id is util.PlugInId.
    /// </summary>
    [Guid("B4873595-1155-4E7B-9C20-95D1D93CAC3C")]
    public class BellaSkyDome : RenderEnvironment
    {
        public override string TypeName => "Bella Sky Dome";
        public override string TypeDescription => "Bella Sky Dome.";
        public static Guid ContentId => System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.GUID;
        public override bool IsCompatible(Guid renderEngineId) => renderEngineId == util.PlugInId;
        /// <summary>
        /// SkyDome params (as API fields).
        /// </summary>
        private double _turbidity = 3.0;
        /// <summary>
        /// The default albedo is a mid grey with full alpha; WriteNode converts it with ToRgba
        /// before assigning it.
        /// </summary>
        private Color4f _groundAlbedo = new Color4f(.45f, .45f, .45f, 1);
        /// <summary>
        /// Holds an index into the lower-dome choices, where 1 stands for the "ground" entry in
        /// WriteNode's switch.
        /// </summary>
        private int _lowerDome = 1;

        public BellaSkyDome() : base()
        {
            // The fields must exist before the automatic UI section is built, so they are
            // registered in the constructor.
            InitializeFields();
            Tags += "Bella;Sky Dome";
        }

        /// <summary>
        /// Adds the automatic user interface section for the sky dome fields.
        /// </summary>
        protected override void OnAddUserInterfaceSections()
        {
            AddAutomaticUserInterfaceSection("Sky Dome", 0);
        }

        /// <summary>
        /// This function is used to expose the settings the user can modify.
        /// To expose settings, they have to be added as API fields.
        /// </summary>
        private void InitializeFields()
        {
            Fields.Add("apiVersion", bella.bella.apiVersionString());
            Fields.Add("turbidity", _turbidity, "Turbidity"); 
            Fields.Add("groundAlbedo", _groundAlbedo, "Ground Albedo");
            Fields.Add("lowerDome", _lowerDome, "Lower Dome");
        }

        public override object GetChildSlotParameter(string childSlotName, string parameterName)
        {
            if (childSlotName == "lowerDome")
            {
                // The combo-box entries are listed in the same order as the cases in WriteNode, so
                // a selected entry's index maps straight onto its Bella value.
                if (parameterName == "ui-hint") return 3;
                if (parameterName == "control-set-enable") return true;
                if (parameterName == "combo-box-contents") return "Render black;Render ground;Extend horizon;Reflect top dome";
            }

            return base.GetChildSlotParameter(childSlotName, parameterName);
        }

        internal void WriteNode(bella.Node node)
        {
            if (!node.isTypeOf("skyDome"))
                return;

            // Fields.Get falls back to the private default when the field is missing, so a node
            // always gets a value.
            node["turbidity"] = Fields.Get("turbidity", _turbidity);
            node["groundAlbedo"] = Fields.Get("groundAlbedo", _groundAlbedo).ToRgba();

            int lowerDome = Fields.Get("lowerDome", _lowerDome);
            // Only the indices 0 to 3 are mapped; any other value leaves the node's lowerDome
            // parameter as it was.
            switch (lowerDome)
            {
                case 0: node["lowerDome"] = "black"; break;
                case 1: node["lowerDome"] = "ground"; break;
                case 2: node["lowerDome"] = "extend"; break;
                case 3: node["lowerDome"] = "reflect"; break;
            }
        }
    }
}
