/*
 * Checks the add-in's rules on a Document built directly, without the ribbon. It covers project
 * parameters that hold import values and the exact matching of structure ids. It also covers the
 * shared origin moving when a point lies far away, how part parameters are stored and converted to
 * Revit units, family loading with its cache and failure list, and the round trip of workspace
 * paths.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using IWBridge.ShapeImport;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Autodesk.IWExportToRevit.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// A project needs a shared parameters file, so an empty one is written and set on the
        /// application before the Document is created in the same folder.
        /// </summary>
        private static Document NewProject(string folder)
        {
            File.WriteAllText(Path.Combine(folder, "shared.txt"), "");
            RevitApplication app = new RevitApplication { SharedParametersFilename = Path.Combine(folder, "shared.txt") };
            return new Document(app, Path.Combine(folder, "rules.rvt"));
        }

        [Fact]
        public void ProjectParametersHoldTheImportValuesAndMatchStructureIdsExactly()
        {
            // A fresh random temp folder keeps this test apart from the others, and the folder is
            // deleted at the end.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Document doc = NewProject(folder);
            // A new project has no stored structure ids: the value reads as an empty string and
            // matches nothing.
            Assert.Equal("", App.GetImportParameter(doc, App.StructureIds));
            Assert.False(App.GetFileImportCompatible(doc, new List<string> { "a" }));

            UpdateHandlerInfo.CreateAndSetSystemProperty(doc, App.StructureIds, "old");
            // Setting the same parameter twice replaces the value, so only 'a,b, c' remains.
            UpdateHandlerInfo.CreateAndSetSystemProperty(doc, App.StructureIds, "a,b, c");
            Assert.Equal("a,b, c", App.GetImportParameter(doc, App.StructureIds));
            // Matching is exact on the comma-split entries. 'b' matches, 'B' fails on case, and
            // the stored third entry keeps its leading space, so ' c' matches but 'c' does not.
            // One matching id in the list is enough, as the extra 'x' shows.
            Assert.True(App.GetFileImportCompatible(doc, new List<string> { "x", "b" }));
            Assert.False(App.GetFileImportCompatible(doc, new List<string> { "B" }));
            Assert.False(App.GetFileImportCompatible(doc, new List<string> { "c" }));
            Assert.True(App.GetFileImportCompatible(doc, new List<string> { " c" }));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FarPointsMoveTheSharedOriginAndLaterPointsFollowIt()
        {
            using (Host host = new Host())
            {
                File.WriteAllText(Path.Combine(host.Folder, "shared.txt"), "");
                Document doc = NewProject(host.Folder);
                Generator generator = new Generator(doc, host.CopySample(), System.AppDomain.CurrentDomain.BaseDirectory);

                // 10 m becomes 10 / 0.3048 = 32.8084 ft, and the origin stays where it is.
                XYZ near = generator.IWToRevit(new Position(10, 0, 0));
                Assert.Equal(32.8084, near.X, 4);
                // A point this far away becomes the new shared origin, so it maps to zero.
                XYZ far = generator.IWToRevit(new Position(2000, 0, 0));
                Assert.True(far.DistanceTo(XYZ.Zero) < 1e-9);
                // Later points are taken relative to the moved origin. On X, 2010 - 2000 = 10 m
                // gives 32.8084 ft, and on Z, 5 m gives 16.4042 ft.
                XYZ next = generator.IWToRevit(new Position(2010, 0, 5));
                Assert.Equal(32.8084, next.X, 4);
                Assert.Equal(16.4042, next.Z, 4);
            }
        }

        [Fact]
        public void PartInstanceParametersAreStoredUnderTheirKeyAndSetInTheirUnit()
        {
            using (Host host = new Host())
            {
                // The sample is edited before import: a Haunch value is added beside Depth, and
                // Depth's type is switched from Length to Moment.
                string printed = host.ImportSample(imx => imx.Replace("<Item Key=\"Depth\" Value=\"2\" />", "<Item Key=\"Depth\" Value=\"2\" /><Item Key=\"Haunch\" Value=\"0.2\" />")
                    .Replace("Name=\"Depth\" Label=\"Depth\" CategoryLabel=\"Section\" Type=\"Length\"", "Name=\"Depth\" Label=\"Depth\" CategoryLabel=\"Section\" Type=\"Moment\""));
                // The added key is kept in the stored IW_DIMS text.
                Assert.Matches(@"IW_DIMS: \{.*Haunch=0\.2", printed);
                // 2 kN·m in kg·ft²/s².
                Assert.Matches(@"parameter \[Section\] Depth: 21527\.8", printed);
            }
        }

        [Fact]
        public void FamilyLoaderLoadsAFamilyFileAndRecordsOneItCannotRead()
        {
            using (Host host = new Host())
            {
                Document doc = NewProject(host.Folder);
                Generator generator = new Generator(doc, host.CopySample(), System.AppDomain.CurrentDomain.BaseDirectory);
                string family = Path.Combine(host.Folder, "Bearing.rfa");
                // This family file is text that names its category and one type; the second file
                // holds no readable family.
                File.WriteAllText(family, "category: OST_GenericModel\nElastomeric 400\n");
                string broken = Path.Combine(host.Folder, "Broken.rfa");
                File.WriteAllText(broken, "not a family\n");
                FamilyLoader loader = new FamilyLoader(doc);

                // Loading activates the symbol, and asking again returns the same instance instead
                // of loading it twice.
                FamilySymbol symbol = loader.GetFamilySymbol(family, "Elastomeric 400", new GeneratorTransaction(generator, ""));
                Assert.True(symbol.IsActive);
                Assert.Same(symbol, loader.GetFamilySymbol(family, "Elastomeric 400", new GeneratorTransaction(generator, "")));
                // An unknown type name in a readable file gives null.
                Assert.Null(loader.GetFamilySymbol(family, "Pot 600", new GeneratorTransaction(generator, "")));
                // An unreadable file gives null and is recorded in
                // FamilyFilesWithoutSupportedFamily.
                Assert.Null(loader.GetFamilySymbol(broken, "Any", new GeneratorTransaction(generator, "")));
                Assert.Equal(new[] { broken }, loader.FamilyFilesWithoutSupportedFamily);
                // A file that does not exist also gives null but is not recorded, so the list
                // keeps one entry.
                Assert.Null(loader.GetFamilySymbol(Path.Combine(host.Folder, "Missing.rfa"), "Any", new GeneratorTransaction(generator, "")));
                Assert.Single(loader.FamilyFilesWithoutSupportedFamily);
            }
        }

        [Fact]
        public void WorkspacePathsAreStoredWithoutTheLocalFolderAndComeBack()
        {
            string workspace = Path.Combine(Path.GetTempPath(), "workspace");
            // The workspace root comes from this environment variable, and the finally block
            // clears it so later tests see no workspace.
            System.Environment.SetEnvironmentVariable("DESKTOP_CONNECTOR_WORKSPACES", workspace);
            try
            {
                string local = Path.Combine(workspace, "bridges", "Overpass.imx");
                string stored = "";
                // A path under the workspace is stored without the local temp folder and turns
                // back into the same full path.
                Assert.True(DesktopConnectorHelper.GetIMXLinkPathForStorage(local, ref stored));
                Assert.DoesNotContain(Path.GetTempPath(), stored);
                string back = "";
                Assert.True(DesktopConnectorHelper.GetIMXLinkPathForUsage(stored, ref back));
                Assert.Equal(local, back);

                // A path outside the workspace is not converted and is not in the workspace.
                // SyncItem returns it unchanged.
                string elsewhere = "/srv/other/Overpass.imx";
                stored = "";
                Assert.False(DesktopConnectorHelper.GetIMXLinkPathForStorage(elsewhere, ref stored));
                Assert.False(DesktopConnectorHelper.IsFileInWorkspace(elsewhere));
                Assert.Equal(elsewhere, DesktopConnectorHelper.SyncItem(elsewhere));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("DESKTOP_CONNECTOR_WORKSPACES", null);
            }
        }
    }
}
