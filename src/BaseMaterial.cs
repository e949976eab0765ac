/*
 * Each subclass fixes a material name and an RGB color. The base constructor searches the document
 * for a Material whose name matches exactly and reuses its id. If there is no match, it creates a
 * new material with that name, makes it opaque and applies the color. The resulting element id is
 * exposed through Id. When no match exists, the constructor adds an element to the document. Revit
 * only allows that inside an open transaction.
 */
using Autodesk.Revit.DB;
using System.Linq;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// Create Bridge Steel Girder material, if needed, before generating the model
    /// </summary>
    class SteelGirderMaterial : BaseMaterial
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SteelGirderMaterial(Document document)
            : base(document, "Bridge Steel Girder", 255, 200, 50)
        {
        }
    }

    class ConcreteMaterial : BaseMaterial
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConcreteMaterial(Document document)
            : base(document, "Bridge Concrete", 200, 200, 200)
        {
        }
    }

    /// <summary>
    /// Uses the same RGB values as ConcreteMaterial, but the name differs, so the lookup keeps the
    /// two as separate material elements.
    /// </summary>
    class BearingMaterial : BaseMaterial
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public BearingMaterial(Document document)
            : base(document, "Bridge Bearing", 200, 200, 200)
        {
        }
    }
    class RoadMaterial : BaseMaterial
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public RoadMaterial(Document document)
            : base(document, "Constrained Road", 150, 150, 50)
        {
        }
    }

    class BaseMaterial
    {
        /// <summary>
        /// Assigned once in the constructor, either to an existing material or to a newly created
        /// one.
        /// </summary>
        readonly ElementId _materialId;

        /// <summary>
        /// Constructor
        /// </summary>
        public BaseMaterial(Document document, string name, byte red, byte green, byte blue)
        {
            // Collects every Material element in the document, not just the ones this add-in
            // created.
            var materials = new FilteredElementCollector(document).WherePasses(new ElementClassFilter(typeof(Autodesk.Revit.DB.Material))).Cast<Autodesk.Revit.DB.Material>();
            Element materialElement = null;
            foreach(Autodesk.Revit.DB.Material m in materials)
            {
                // Exact, case-sensitive comparison. If several materials share the name, the first
                // one the collector yields is used.
                if (m.Name == name)
                {
                    materialElement = m;
                    break;
                }
            }
            // An existing material is reused as it is. Its color and transparency are not reset to
            // the values passed in.
            if (materialElement != null)
            {
                _materialId = materialElement.Id;
                return;
            }

            _materialId = Autodesk.Revit.DB.Material.Create(document, name);
            // The pattern match skips the styling step if the new id does not resolve to a
            // Material.
            if (document.GetElement(_materialId) is Autodesk.Revit.DB.Material bridgeMaterial)
            {
                bridgeMaterial.Transparency = 0;
                bridgeMaterial.Color = new Color(red, green, blue);
            }
        }

        /// <summary>
        /// Id of the material
        /// </summary>
        public ElementId Id
        {
            get
            {
                return _materialId;
            }
        }
    }
}
