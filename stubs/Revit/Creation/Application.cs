// Stand-in for the Revit API (Autodesk.Revit.Creation): the application's factory of category sets, bindings and project positions.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application()
        {
        }

        public CategorySet NewCategorySet() => new CategorySet();

        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);

        public ProjectPosition NewProjectPosition(double eastWest, double northSouth, double elevation, double angle) =>
            new ProjectPosition(eastWest, northSouth, elevation, angle);
    }
}
