/*
 * Starts the host program as a separate mono process and scripts it through standard input. The
 * first test checks that the add-in starts up, builds a ribbon panel and shuts down. It also
 * checks that each of four buttons has its command class, its availability class and a 32x32
 * image. The second test checks which buttons are available with no document, with an unsaved
 * document, and with a saved document that has a selection.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Autodesk.IWExportToRevit.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostLoadsTheAddInFromItsManifestAndShowsTheRibbon()
        {
            // Runs Revit.exe from the test output folder, with both standard streams redirected so
            // the test can send commands and read the replies.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Revit.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            string printed;
            using (Process host = Process.Start(start))
            {
                host.StandardInput.WriteLine("ribbon");
                host.StandardInput.WriteLine("quit");
                // ReadToEnd returns once the process closes its output after 'quit'. Reading
                // before waiting keeps a full output pipe from blocking the process.
                printed = host.StandardOutput.ReadToEnd();
                // The test fails if the process has not exited within sixty seconds.
                Assert.True(host.WaitForExit(60000));
            }
            Assert.Contains("addin OnStartup: Succeeded", printed);
            Assert.Contains("ribbon panel: Bridges, Tunnels", printed);
            // Each row gives the button name, its command class and its availability class, all
            // under the Autodesk.IWExportToRevit namespace.
            string[,] buttons =
            {
                { "ImportIMX", "ImportImxCommand", "ImportImxAccessibilityCheck" },
                { "RefreshUpdates", "ImportCheckForUpdatesCommand", "ImportCheckForUpdatesCheck" },
                { "CategoryMapping", "CategorySettingsCommand", "CategorySettingsAccessibilityCheck" },
                { "InfraWorksProperties", "ShowPropertiesCommand", "CommandAvailability" },
            };
            for (int i = 0; i < buttons.GetLength(0); i++)
            {
                Assert.Contains("button " + buttons[i, 0] + " command: Autodesk.IWExportToRevit." + buttons[i, 1], printed);
                Assert.Contains("button " + buttons[i, 0] + " availability: Autodesk.IWExportToRevit." + buttons[i, 2], printed);
                Assert.Contains("button " + buttons[i, 0] + " image: 32x32", printed);
            }
            Assert.Contains("addin OnShutdown: Succeeded", printed);
        }

        [Fact]
        public void ButtonsAreAvailableOnlyWhenTheirDocumentOrSelectionIsThere()
        {
            using (Host host = new Host())
            {
                // No document is open yet, so every button must report itself unavailable without
                // raising an availability error.
                string none = host.Run("ribbon");
                Assert.DoesNotContain("availability error", none);
                foreach (string button in new[] { "ImportIMX", "RefreshUpdates", "CategoryMapping", "InfraWorksProperties" })
                {
                    Assert.Contains("button " + button + " available: no", none);
                }
                // A new unsaved document allows import and category mapping, but not the update
                // check or the properties window.
                string unsaved = host.Run("new", "ribbon");
                Assert.Contains("button ImportIMX available: yes", unsaved);
                Assert.Contains("button RefreshUpdates available: no", unsaved);
                Assert.Contains("button CategoryMapping available: yes", unsaved);
                Assert.Contains("button InfraWorksProperties available: no", unsaved);
                // After saving and selecting element 1, the update check and the properties window
                // become available.
                string saved = host.Run("saveas " + Path.Combine(host.Folder, "saved.rvt"), "select 1", "ribbon");
                Assert.Contains("button RefreshUpdates available: yes", saved);
                Assert.Contains("button InfraWorksProperties available: yes", saved);
            }
        }
    }
}
