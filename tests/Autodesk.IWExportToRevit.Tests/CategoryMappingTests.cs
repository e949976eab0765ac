using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Autodesk.IWExportToRevit.Tests
{
    public class CategoryMappingTests
    {
        [Fact]
        public void ChosenCategoryIsSavedAndUsedByTheNextImport()
        {
            using (Host host = new Host())
            {
                host.Run("open " + Path.Combine(host.Folder, "mapping.rvt"));
                // One idle tick after opening, as between two user actions, before the command is
                // pressed.
                host.Idle();
                // The overrides file sits in the user data folder, outside the test folder, so it
                // is deleted in finally to keep later imports from picking up this mapping.
                string overrides = Path.Combine(App.GetAutodeskUserDataFolder(), "ExportMappingOverride.json");
                try
                {
                    // Queued before the press: the mapping form opens modally during the command
                    // and is answered by the host's timer.
                    host.Answer(form =>
                    {
                        ComboBox deck = Host.Controls(form).OfType<ComboBox>().Single(c => c.Name == "m_cboDeck");
                        Assert.Contains(deck.Items.Cast<object>(), i => i.ToString() == "Bridge Decks");
                        deck.SelectedItem = deck.Items.Cast<object>().Single(i => i.ToString() == "Generic Models");
                        Host.Controls(form).OfType<Button>().Single(b => b.Name == "m_btnOK").PerformClick();
                        return true;
                    });
                    Assert.Contains("press CategoryMapping result: Succeeded", host.Run("press CategoryMapping"));
                    Assert.Contains("GenericModel", File.ReadAllText(overrides));

                    // The deck is expected to land in the chosen category while keeping its
                    // exchange type name.
                    string elements = host.ImportSample();
                    Assert.DoesNotContain("OST_BridgeDecks", elements);
                    Assert.Contains("IW_TypeName: DECKS", elements);
                }
                finally
                {
                    File.Delete(overrides);
                }
            }
        }
    }
}
