// Stand-in for the Revit API (Autodesk.Revit.DB, Autodesk.Revit.Creation): the document's family, import and creation members.
using System;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private Creation.Document _create;
        private DirectShapeLibrary _shapeLibrary;

        public Creation.Document Create => _create ?? (_create = new Creation.Document(this));
        public Creation.FamilyItemFactory FamilyCreate => throw new NotSupportedException();
        public FamilyManager FamilyManager => throw new NotSupportedException();
        internal DirectShapeLibrary ShapeLibrary => _shapeLibrary ?? (_shapeLibrary = new DirectShapeLibrary());

        // In a family document from EditFamily: its copy of the family.
        public Family OwnerFamily { get; private set; }

        // Loads a family file of the stand-in's format; false when it can't be read or the family is loaded already.
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            Family read = Family.Read(filename);
            if (read == null || Settings.Categories[read.BuiltInCategory] == null || Elements.OfType<Family>().Any(f => f.Name == read.Name))
            {
                return false;
            }
            family = read.AddTo(this);
            return true;
        }

        public Document EditFamily(Family family)
        {
            if (IsFamilyDocument || family?.Document != this)
            {
                throw new ArgumentException("The family is not loaded in this project.", nameof(family));
            }
            Document familyDocument = new Document(Application, "", true);
            familyDocument.OwnerFamily = familyDocument.AddElement(family.Copy());
            return familyDocument;
        }

        // Loads this family document's family into the target, over a family of the same name when the options allow.
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument || OwnerFamily == null)
            {
                throw new InvalidOperationException("This is not a family document.");
            }
            Family existing = targetDocument.Elements.OfType<Family>().FirstOrDefault(f => f.Name == OwnerFamily.Name);
            if (existing == null)
            {
                return OwnerFamily.AddTo(targetDocument);
            }
            bool inUse = targetDocument.Elements.OfType<FamilyInstance>().Any(i => i.Symbol.Family == existing);
            if (!familyLoadOptions.OnFamilyFound(inUse, out bool overwriteParameterValues))
            {
                return null;
            }
            existing.CopyValuesFrom(OwnerFamily);
            return existing;
        }

        // Imports a SAT text file as one body on the lowest level; an unreadable or empty file gives InvalidElementId.
        public ElementId Import(string file, SATImportOptions options, View pDBView)
        {
            Solid body;
            try
            {
                body = ShapeImporter.ReadSat(file);
            }
            catch (Exception)
            {
                return ElementId.InvalidElementId;
            }
            Level level = Elements.OfType<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
            ImportInstance instance = new ImportInstance { Name = System.IO.Path.GetFileName(file), Body = body };
            instance.LevelId = level?.Id ?? ElementId.InvalidElementId;
            return AddElement(instance).Id;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class ItemFactoryBase
    {
    }

    public class Document : ItemFactoryBase
    {
        private readonly DB.Document _document;

        internal Document(DB.Document document)
        {
            _document = document;
        }

        // A new instance of the (active) type at the point.
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (symbol?.Document != _document)
            {
                throw new ArgumentException("The family symbol is not in this document.", nameof(symbol));
            }
            return _document.AddElement(new FamilyInstance(symbol, Transform.CreateTranslation(location)) { LevelId = level?.Id ?? ElementId.InvalidElementId });
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) => throw new NotSupportedException();

        public FamilyInstance NewFamilyInstance(Line curve, FamilySymbol symbol, Level level, StructuralType structuralType) => throw new NotSupportedException();
    }

    public class FamilyItemFactory : ItemFactoryBase
    {
        public ModelCurveArray NewModelCurveArray(CurveArray geometryCurveArray, SketchPlane sketchPlane) => throw new NotSupportedException();

        public Form NewLoftForm(bool isSolid, ReferenceArrayArray profiles) => throw new NotSupportedException();
    }
}
