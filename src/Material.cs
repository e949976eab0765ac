/*
 * Resolves a Revit material by name and keeps its element id. The constructor scans the document's
 * materials and reuses the first one whose name matches exactly; otherwise it creates a new opaque
 * material in the given RGB color. The colour is applied only to a newly created material, so an
 * existing match keeps its own. Id returns the resolved id.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.IWExportToRevit
{
    public class Material
    {
        private readonly ElementId _materialId;

        public Material(Document document, string name, byte red, byte green, byte blue)
        {
            // Try to find a material with the name
            FilteredElementCollector materialCollector = new FilteredElementCollector(document);
            IEnumerable<Autodesk.Revit.DB.Material> materialList = materialCollector.WherePasses(new ElementClassFilter(typeof(Autodesk.Revit.DB.Material))).Cast<Autodesk.Revit.DB.Material>();

            Element existingMaterial = null;
            // The comparison is case-sensitive, and the first match wins, so any later materials
            // with the same name are ignored.
            foreach (Autodesk.Revit.DB.Material m in materialList)
            {
                if (m.Name == name)
                {
                    existingMaterial = m;
                    break;
                }
            }

            if (existingMaterial != null)
            {
                _materialId = existingMaterial.Id;
            }
            else
            {
                //Material doesn't exist, make new one
                _materialId = Autodesk.Revit.DB.Material.Create(document, name);
                // Creating and editing the material changes the document, so the caller must
                // already have a transaction open.
                Autodesk.Revit.DB.Material newMaterial = document.GetElement(_materialId) as Autodesk.Revit.DB.Material;
                // Zero transparency makes the material fully opaque.
                newMaterial.Transparency = 0;
                newMaterial.Color = new Color(red, green, blue);
            }
        }

        public ElementId Id
        {
            get
            {
                return _materialId;
            }
        }
    }


}
