/*
 * Two values tell an Inventor feature instance from a FamilyInstance one.
 */
namespace Autodesk.IWExportToRevit
{
    internal enum FeatureInstanceType
    {
        Inventor,
        FamilyInstance
    }
}
