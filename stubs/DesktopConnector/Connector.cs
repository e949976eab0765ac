// Stand-in for the desktop file-sync client: its local workspace folders and its sync/release requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DesktopConnector
{
    /// <summary>
    /// The workspace folders come from DESKTOP_CONNECTOR_WORKSPACES (folders separated by the
    /// platform's path separator); none when it is unset. Files are already local, so a sync or
    /// release request is only recorded.
    /// </summary>
    public static class Connector
    {
        public const string WorkspacesVariable = "DESKTOP_CONNECTOR_WORKSPACES";

        public static List<string> SyncRequests { get; } = new List<string>();
        public static List<string> ReleaseRequests { get; } = new List<string>();

        public static IEnumerable<string> WorkspaceFolders
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(WorkspacesVariable) ?? "";
                return value.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(Normalize).Where(f => f.Length > 0);
            }
        }

        /// <summary>
        /// The workspace folder that holds the path, or null.
        /// </summary>
        public static string FindWorkspace(string path)
        {
            string file = Normalize(path ?? "");
            return WorkspaceFolders.FirstOrDefault(f => file.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The workspace folder with the given name (its last path component), or null.
        /// </summary>
        public static string FindWorkspaceByName(string name)
        {
            return WorkspaceFolders.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        }

        public static void Sync(string path)
        {
            SyncRequests.Add(path);
        }

        public static void Release(string path)
        {
            ReleaseRequests.Add(path);
        }

        /// <summary>
        /// Either separator is accepted; the result uses '/' and has no trailing separator.
        /// </summary>
        public static string Normalize(string path)
        {
            return path.Trim().Replace('\\', '/').TrimEnd('/');
        }
    }
}
