using System;
using System.IO;
using DesktopConnector;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// Bridge to the desktop file-sync client, whose local workspace folders mirror cloud storage.
    /// A workspace path is stored as "dc://&lt;workspace name&gt;/&lt;relative path&gt;", so a link
    /// written on one machine resolves against the same workspace on another. Paths outside every
    /// workspace are left alone. None of the methods throws.
    /// </summary>
    public static class DesktopConnectorHelper
    {
        private const string StoragePrefix = "dc://";

        public static bool IsFileInWorkspace(string path)
        {
            return Connector.FindWorkspace(path) != null;
        }

        public static bool GetIMXLinkPathForStorage(string path, ref string storagePath)
        {
            string folder = Connector.FindWorkspace(path);
            if (folder == null)
                return false;
            storagePath = StoragePrefix + Path.GetFileName(folder) + Connector.Normalize(path).Substring(folder.Length);
            return true;
        }

        public static bool GetIMXLinkPathForUsage(string storedPath, ref string localPath)
        {
            string stored = Connector.Normalize(storedPath ?? "");
            if (!stored.StartsWith(StoragePrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            int slash = stored.IndexOf('/', StoragePrefix.Length);
            string folder = slash < 0 ? null : Connector.FindWorkspaceByName(stored.Substring(StoragePrefix.Length, slash - StoragePrefix.Length));
            if (folder == null)
                return false;
            localPath = folder + stored.Substring(slash);
            return true;
        }

        /// <summary>
        /// Asks the client to bring a workspace file local and returns its local path, which is
        /// the given path itself.
        /// </summary>
        public static string SyncItem(string path)
        {
            if (IsFileInWorkspace(path))
                Connector.Sync(path);
            return path;
        }

        /// <summary>
        /// Syncs the .imx with its .json and .zip; returns the .imx path ("" stays "").
        /// </summary>
        public static string SyncIMXItems(string imxPath)
        {
            if (IsFileInWorkspace(imxPath))
            {
                foreach (string extension in new[] { ".imx", ".json", ".zip" })
                    SyncItem(Path.ChangeExtension(imxPath, extension));
            }
            return imxPath;
        }

        public static void FileClosedWithinRunningProcess(string path)
        {
            if (IsFileInWorkspace(path))
                Connector.Release(path);
        }

        public static void CloseIMXFiles(string imxPath)
        {
            if (IsFileInWorkspace(imxPath))
            {
                foreach (string extension in new[] { ".imx", ".json", ".zip" })
                    FileClosedWithinRunningProcess(Path.ChangeExtension(imxPath, extension));
            }
        }
    }
}
