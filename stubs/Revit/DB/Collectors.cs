// Stand-in for the Revit API (Autodesk.Revit.DB): the element collector and its filters over a document's live elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            _category = category;
        }

        internal override bool Passes(Element element) => element.Category != null && element.Category.BuiltInCategory == _category;
    }

    // Passes elements of the class or of a class derived from it.
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;

        public ElementClassFilter(Type type)
        {
            _type = type;
        }

        internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            _document = document;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _filters.Add(filter.Passes);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _filters.Add(e => !(e is ElementType));
            return this;
        }

        /// <summary>
        /// With no filter applied, this stub returns every element of the document; Revit throws
        /// when a collector is read before any filter is applied.
        /// </summary>
        public IList<Element> ToElements() => _document.Elements.Where(e => _filters.All(f => f(e))).ToList();

        public IEnumerator<Element> GetEnumerator() => ToElements().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
