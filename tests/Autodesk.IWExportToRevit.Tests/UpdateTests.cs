/*
 * Checks how an imported project picks up a changed export. The cases are a pending update offered
 * both by the watcher and by the RefreshUpdates button, an update that arrives by itself when the
 * files change, and a watch that carries on after the document is reopened or saved under a new
 * name. ImportAndWatch gives each test an imported, idling project. AnswerUpdateDialog queues the
 * button to press on the next update dialog and can capture that dialog's text.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.IWExportToRevit.Properties;
using Xunit;

namespace Autodesk.IWExportToRevit.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The Idle call lets the session process idle work after the import, before the test
        /// changes any files.
        /// </summary>
        private static string ImportAndWatch(Host host)
        {
            string elements = host.ImportSample();
            host.Idle();
            return elements;
        }

        /// <summary>
        /// Queues a handler for the next form, which returns false to pass over any form that is
        /// not an ApplyUpdateDialog. For an update dialog it copies the dialog's text out if asked,
        /// then clicks the named button. The text goes back through a one-element array because a
        /// lambda cannot capture an out or ref parameter.
        /// </summary>
        private static void AnswerUpdateDialog(Host host, string button, string[] texts = null) => host.Answer(form =>
        {
            if (!(form is ApplyUpdateDialog))
            {
                return false;
            }
            if (texts != null)
            {
                texts[0] = string.Join("\n", Host.Controls(form).Select(c => c.Text));
            }
            Host.Controls(form).OfType<Button>().Single(b => b.Text == button).PerformClick();
            return true;
        });

        [Fact]
        public void CheckForUpdatesAppliesThePendingUpdateThenFindsNoneLeft()
        {
            using (Host host = new Host())
            {
                string before = ImportAndWatch(host);
                // The deck's element id is kept to check that the update changes this same element
                // instead of replacing it.
                string deck = Regex.Match(before, @"element (\d+) category: OST_BridgeDecks").Groups[1].Value;
                // Writing the updated sample into the folder is what the watcher reacts to.
                host.CopySample(update: true);
                // The watcher offers it first; declined, the update stays pending for the button.
                AnswerUpdateDialog(host, "Ignore");
                host.IdleUntilAnswered();

                // This second dialog comes from the button, and this time the update is applied.
                AnswerUpdateDialog(host, "Apply");
                host.Run("press RefreshUpdates");
                host.IdleUntilAnswered();
                string after = host.Run("elements", "projectinfo");
                Assert.Contains("element " + deck + " category: OST_BridgeDecks", after);
                // 12 m of deck width, in feet.
                Assert.Matches(@"element " + deck + @" parameter \[Deck\] Width: 39\.370", after);
                Assert.DoesNotContain("category: OST_BridgeGirders", after);
                // The last import id moves to the id of the update.
                Assert.Contains("parameter " + App.LastImportId + ": da8468ff-2ab2-4840-a927-5c40b6d9bb94", after);

                host.Run("press RefreshUpdates");
                // With nothing left to apply, the button shows a message instead of the update
                // dialog.
                Assert.Contains("taskdialog text: " + Resources.NoPendingUpdatesMessage, host.Idle());
            }
        }

        [Fact]
        public void ChangedStatusFileBringsTheUpdateWithoutAnyButton()
        {
            using (Host host = new Host())
            {
                ImportAndWatch(host);
                // This one-element array receives the update dialog's text.
                string[] shown = new string[1];
                AnswerUpdateDialog(host, "Apply", shown);
                host.CopySample(update: true);
                host.IdleUntilAnswered();
                // The dialog shows the author and the description carried by the updated sample.
                Assert.Contains("John Doe", shown[0]);
                Assert.Contains("Deck widened to 12 m; girder removed.", shown[0]);
                Assert.DoesNotContain("category: OST_BridgeGirders", host.Run("elements"));
            }
        }

        [Fact]
        public void ReopenedOrRenamedDocumentIsWatchedAgain()
        {
            using (Host host = new Host())
            {
                ImportAndWatch(host);
                // Closing and reopening the project must start a new watch on it.
                host.Run("close", "open " + Path.Combine(host.Folder, "project.rvt"));
                host.Idle();
                AnswerUpdateDialog(host, "Apply");
                host.CopySample(update: true);
                host.IdleUntilAnswered();
                // The update id in the project info shows that the dialog applied the update.
                Assert.Contains("da8468ff-2ab2-4840-a927-5c40b6d9bb94", host.Run("projectinfo"));

                // Saving under a new name must also keep the folder watched.
                host.Run("saveas " + Path.Combine(host.Folder, "renamed.rvt"));
                host.Idle();
                AnswerUpdateDialog(host, "Ignore");
                // A second update, as the exporter writes it: the .imx with a new fingerprint, then the .json.
                foreach (string extension in new[] { ".imx", ".json" })
                {
                    string file = Path.Combine(host.Folder, "Overpass" + extension);
                    File.WriteAllText(file, File.ReadAllText(file).Replace("da8468ff-2ab2-4840-a927-5c40b6d9bb94", "0a1b2c3d-2ab2-4840-a927-5c40b6d9bb94"));
                }
                host.IdleUntilAnswered();
                // There are three answers in all: the import dialog, then one update dialog for
                // each update. Writing the second update as two files brings only a single dialog.
                Assert.Equal(new[] { "Import Civil Structures", "Apply Update", "Apply Update" }, host.DialogsAnswered);
            }
        }
    }
}
