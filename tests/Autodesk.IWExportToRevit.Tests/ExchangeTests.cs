using System.IO;
using Autodesk.IWExportToRevit.Properties;
using Xunit;

namespace Autodesk.IWExportToRevit.Tests
{
    public class ExchangeTests
    {
        /// <summary>
        /// Five levels up from the test output folder to the examples folder; "update" picks the
        /// updated exchange.
        /// </summary>
        private static string Sample(string folder = "") => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "examples", folder, "Overpass.imx");

        [Fact]
        public void FingerprintIsReadFromTheExchangeFile()
        {
            // Each sample carries its own fingerprint, so the two values must differ.
            Assert.Equal("dfb7f75a-64ea-4f7a-becf-e01336cde640", App.GetFingerPrintId(Sample()));
            Assert.Equal("da8468ff-2ab2-4840-a927-5c40b6d9bb94", App.GetFingerPrintId(Sample("update")));
        }

        [Fact]
        public void ImportRefusesAnExchangeOfVersion215OrLower()
        {
            using (Host host = new Host())
            {
                string printed = host.ImportSample(imx => imx.Replace("Version=\"2.25\"", "Version=\"2.15\""));
                // The task dialog stub prints every line with a prefix, so only the message's
                // first line is matched, without a trailing carriage return.
                Assert.Contains("taskdialog text: " + Resources.FailedToImportIMXMessage.Split('\n')[0].TrimEnd('\r'), printed);
                // No DirectShape in the element listing means the refused exchange created
                // nothing.
                Assert.DoesNotContain("DirectShape", printed);
            }
        }

        [Fact]
        public void AnOldStatusFileMovedWithItsExchangeIsRewrittenForItsNewFolder()
        {
            using (Host host = new Host())
            {
                // Version 0 (no version), written in a folder that is gone: updates sit in folders beside the created file.
                host.ImportSample(editStatus: json => json.Replace("\"Version\": 2.0,", "").Replace("\"Path\": \"Overpass.imx\"", "\"Path\": \"/gone/Overpass.imx\"")
                    .Replace("\"Updates\": [", "\"Updates\": [ { \"Update\": true, \"Path\": \"/gone/upd1/Overpass.imx\" }, { \"Update\": true, \"Path\": \"/gone/upd2/Overpass.imx\" },"));
                string status = File.ReadAllText(Path.Combine(host.Folder, "Overpass.json"));
                // The update keeps its subfolder beside the exchange, rebased onto the folder the
                // files now sit in.
                Assert.Contains("\"Path\": \"" + Path.Combine(host.Folder, "upd1", "Overpass.imx") + "\"", status);
                Assert.DoesNotContain("/gone", status);
            }
        }
    }
}
