/*
 * Imports the sample, selects its bridge deck and opens the properties window. It then checks that
 * the window shows the deck's stored identifier, its part values and its dimensions, and has the
 * expected number of tabs.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Autodesk.IWExportToRevit.Tests
{
    public class PropertiesTests
    {
        [Fact]
        public void DetailsWindowShowsTheStoredDataOfTheSelectedDeck()
        {
            using (Host host = new Host())
            {
                string elements = host.ImportSample();
                // The deck's element id is taken from the first OST_BridgeDecks line of the
                // printed element list.
                string deck = Regex.Match(elements, @"element (\d+) category: OST_BridgeDecks").Groups[1].Value;
                host.Run("select " + deck, "press InfraWorksProperties");

                using (DimensionsDetails details = Application.OpenForms.OfType<DimensionsDetails>().Single())
                {
                    // Flattens the form into strings: every control's text, plus each ListView row
                    // as its text and first subitem joined by '='. This lets a name and its value
                    // be matched together.
                    string[] texts = Host.Controls(details).Select(c => c.Text).Concat(Host.Controls(details).OfType<ListView>()
                        .SelectMany(l => l.Items.Cast<ListViewItem>()).Select(i => i.Text + "=" + i.SubItems[1].Text)).ToArray();
                    Assert.Contains("f84d4e5f-7b44-4ad4-8108-51b0510d1e6b", texts);
                    Assert.Contains(texts, t => t.EndsWith(": [10]"));
                    Assert.Contains("Surfacing=Asphalt 80 mm", texts);
                    Assert.Contains("[Deck] Width=10", texts);
                    // The first page and one page per slice.
                    Assert.Equal(3, Host.Controls(details).OfType<TabControl>().Single().TabPages.Count);
                }
            }
        }
    }
}
