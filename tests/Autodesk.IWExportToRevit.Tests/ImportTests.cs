/*
 * Drives a hosted session through the sample bridge import and checks the printed state. The first
 * test checks the created elements, their geometry and their parameters. It then checks the
 * project values that the import records, and that importing the same file again adds nothing. The
 * second test checks that choosing an .imx with no .json beside it creates nothing and leads to a
 * prompt that is then cancelled.
 */
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.ADPDesktopSDK;
using Autodesk.IWExportToRevit.Properties;
using Xunit;

namespace Autodesk.IWExportToRevit.Tests
{
    public class ImportTests
    {
        [Fact]
        public void ImportCreatesTheSampleElementsAndRefusesASecondImport()
        {
            using (Host host = new Host())
            {
                // The import runs through a dialog, and that dialog's title is recorded in
                // DialogsAnswered.
                string elements = host.ImportSample();
                Assert.Contains("Import Civil Structures", host.DialogsAnswered);
                Assert.Contains("category: OST_BridgeDecks", elements);
                Assert.Contains("category: OST_BridgeGirders", elements);
                // The IW_GUID value joins a structure GUID and a part key with an underscore.
                Assert.Contains("IW_GUID: 876bb6ba-d39a-432e-9d8b-1a9b3370143d_road-main-street", elements);
                // The deck is lofted from its profiles into one solid; the road mesh falls back to a mesh.
                Assert.Matches(@"category: OST_BridgeDecks \(Bridge Decks\)\n.*name: .*\n.*geometry: 1\n.*geometry 0: Solid \(loft", elements);
                Assert.Contains("geometry 0: Mesh", elements);
                // 10 m of deck width, in feet.
                Assert.Matches(@"parameter \[Deck\] Width: 32\.808", elements);
                foreach (string field in new[] { "IW_GUID", "IW_TypeName", "IW_CID", "IW_FID", "IW_DIMS", "IW_STATIC_DIMS", "IW_SLICES" })
                {
                    Assert.Contains("IWGuidParameters." + field + ": ", elements);
                }

                string info = host.Run("projectinfo", "adp");
                // The link is stored as the full path of the .imx inside the host folder.
                Assert.Contains("parameter " + App.LinkValueName + ": " + Path.Combine(host.Folder, "Overpass.imx"), info);
                Assert.Contains("parameter " + App.StructureIds + ": 5a8b4965-c373-4a8d-ba3a-94ff303a5c05", info);
                Assert.Contains("parameter " + App.LastImportId + ": dfb7f75a-64ea-4f7a-becf-e01336cde640", info);
                foreach (string mapping in new[] { App.PropertyMapping, App.GroupsMapping, App.CategoryMapping })
                {
                    Assert.Matches("parameter " + mapping + ": .+", info);
                }
                // The name hash is taken from the file name without its extension.
                Assert.Contains("adp file.import_name_hash: " + ADPDesktopSDKAPI.GetSHA256Hash("Overpass"), info);
                Assert.Contains("adp file.import_name_type: imx", info);

                // The second import needs its own file-dialog answer queued before the button is
                // pressed.
                host.AnswerFileDialog(Path.Combine(host.Folder, "Overpass.imx"));
                string again = host.Run("press ImportIMX", "elements");
                // Only the first line of the resource message is compared, and TrimEnd removes a
                // carriage return left by CRLF line ends.
                Assert.Contains("taskdialog text: " + Resources.FailedToImportAlreadyDoneMessage.Split('\n')[0].TrimEnd('\r'), again);
                // Equal DirectShape counts before and after show that the refused import created
                // no elements.
                Assert.Equal(Regex.Matches(elements, "class: DirectShape\n").Count, Regex.Matches(again, "class: DirectShape\n").Count);
            }
        }

        [Fact]
        public void PickerRefusesAnImxWithoutItsJsonAndAsksAgain()
        {
            using (Host host = new Host())
            {
                // An empty shared parameters file is given to the session by the sharedparams
                // command below.
                File.WriteAllText(Path.Combine(host.Folder, "shared.txt"), "");
                string lonely = Path.Combine(host.Folder, "Lonely.imx");
                // Copying the sample .imx under a new name leaves it without a matching
                // Lonely.json.
                File.Copy(host.CopySample(), lonely);
                host.AnswerFileDialog(lonely);
                // Two answers are queued: the file dialog gets Lonely.imx, and the next prompt is
                // cancelled. The count of 2 below confirms that both were used.
                host.AnswerButton("Cancel");
                string printed = host.Run("sharedparams " + Path.Combine(host.Folder, "shared.txt"), "open " + Path.Combine(host.Folder, "p.rvt"), "press ImportIMX", "elements");
                // The refusal message names the path of the chosen file.
                Assert.Contains("taskdialog text: " + lonely, printed);
                Assert.Equal(2, host.DialogsAnswered.Count);
                Assert.DoesNotContain("DirectShape", printed);
            }
        }
    }
}
