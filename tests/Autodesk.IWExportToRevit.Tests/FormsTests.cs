using System.IO;
using System.Linq;
using System.Windows.Forms;
using IWBridge.ShapeImport;
using Xunit;

namespace Autodesk.IWExportToRevit.Tests
{
    public class FormsTests
    {
        [Fact]
        public void LogWindowListsTheLoggedMessagesAndCountsThemBySeverity()
        {
            // A random name in the temp folder; deleted once read back, before the form is built.
            string log = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "-log.json");
            GeneratorReactor reactor = new GeneratorReactor(log);
            // One warning and one error, so the expected counts are 1, 1 and 0.
            reactor.MessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, "profile skipped"));
            reactor.MessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.Severity_Error, "loft failed"));
            reactor.SaveLogFile();
            RevitUpdateLogInfo logInfo = ImportImxCommand.ReadFromFileStream<RevitUpdateLogInfo>(log);
            File.Delete(log);

            using (ShowLogForm form = new ShowLogForm(logInfo))
            {
                // Shown modelessly, so the test carries on and the controls get created and laid
                // out.
                form.Show();
                Assert.Equal(2, Host.Controls(form).OfType<ListView>().Single().Items.Count);
                string[] labels = Host.Controls(form).OfType<Label>().Select(l => l.Text).ToArray();
                Assert.Contains("Warnings: 1", labels);
                Assert.Contains("Errors: 1", labels);
                Assert.Contains("Fatal errors: 0", labels);
                // Every label and button must be visible, have a width and carry text.
                Assert.All(Host.Controls(form).Where(c => c is Label || c is Button), c => Assert.True(c.Visible && c.Width > 0 && c.Text.Length > 0));
            }
        }
    }
}
