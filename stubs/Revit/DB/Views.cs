// Stand-in for the Revit API (Autodesk.Revit.DB): views with per-category visibility, 3D views and view family types.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily
    {
        Invalid,
        ThreeDimensional,
        FloorPlan
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class View : Element
    {
        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();

        // No view here is a template, so every view can be printed.
        public bool CanBePrinted => true;

        public bool GetCategoryHidden(ElementId categoryId) => _hidden.Contains(categoryId);

        /// <summary>
        /// Only a category missing from the document is refused here; Revit also throws for a
        /// category that cannot be hidden in the view.
        /// </summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (Document.Settings.Categories.Find(categoryId) == null)
            {
                throw new ArgumentException("The category is not in the document.", nameof(categoryId));
            }
            bool was = _hidden.Contains(categoryId);
            SetHidden(categoryId, hide);
            Document.LogUndo(() => SetHidden(categoryId, was));
        }

        private void SetHidden(ElementId categoryId, bool hide)
        {
            if (hide)
            {
                _hidden.Add(categoryId);
            }
            else
            {
                _hidden.Remove(categoryId);
            }
        }
    }

    public class View3D : View
    {
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
            {
                throw new ArgumentException("The id is not a 3D view family type.", nameof(viewFamilyTypeId));
            }
            return document.AddElement(new View3D { Name = "{3D}", Category = document.Settings.Categories[BuiltInCategory.OST_Views] });
        }
    }
}
