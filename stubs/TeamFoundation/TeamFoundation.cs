// Stand-in for the TFS client and explorer API: a server is a folder holding its items ($/), a workspace maps $/ to a local folder.
using System;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    public class TeamFoundationServer
    {
        public TeamFoundationServer(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public object GetService(Type serviceType)
        {
            // Ignores serviceType and returns a new VersionControlServer on each call, whereas the
            // real server looks the service up by type.
            return new VersionControlServer { TeamFoundationServer = this };
        }
    }
}

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlServer
    {
        public TeamFoundationServer TeamFoundationServer { get; set; }

        /// <summary>Where the server keeps the item at this server path</summary>
        internal string GetFile(string serverPath)
        {
            return Path.Combine(TeamFoundationServer.Name, serverPath.Substring(2).Replace('\\', '/'));
        }

        /// <summary>The files matching a path that ends in a wildcard, such as $/objects\*.txt</summary>
        public ItemSet GetItems(string path)
        {
            int slash = path.LastIndexOfAny(new[] { '/', '\\' });
            string folder = path.Substring(0, slash).TrimEnd('/');
            return new ItemSet { Items = Directory.GetFiles(GetFile(folder + "/"), path.Substring(slash + 1))
                .Select(file => new Item { ServerItem = folder + "/" + Path.GetFileName(file) }).ToArray() };
        }
    }

    public class ItemSet
    {
        public Item[] Items { get; set; }
    }

    public class Item
    {
        public string ServerItem { get; set; }
    }

    public class Workspace
    {
        public VersionControlServer VersionControlServer { get; set; }
        public string LocalFolder { get; set; }

        public string GetLocalItemForServerItem(string serverItem)
        {
            return Path.Combine(LocalFolder, serverItem.Substring(2));
        }

        /// <summary>Checks the local file out: makes it writable</summary>
        public int PendEdit(string path)
        {
            // Only clears the read-only flag and always returns 1, whereas the real PendEdit
            // records a pending edit with the server and returns the number of items it affected.
            File.SetAttributes(path, FileAttributes.Normal);
            return 1;
        }

        /// <summary>Undoes the checkout: puts the server's copy back, read-only</summary>
        public int Undo(string path)
        {
            File.Copy(VersionControlServer.GetFile("$/" + Path.GetFullPath(path).Substring(Path.GetFullPath(LocalFolder).Length).TrimStart('/')), path, true);
            File.SetAttributes(path, FileAttributes.ReadOnly);
            return 1;
        }
    }
}

namespace Microsoft.VisualStudio.TeamFoundation.VersionControl
{
    public class VersionControlExt
    {
        public VersionControlExplorerExt Explorer { get; set; }
    }

    public class VersionControlExplorerExt
    {
        public Workspace Workspace { get; set; }
        public VersionControlExplorerItem[] SelectedItems { get; set; }
    }

    public class VersionControlExplorerItem
    {
        public VersionControlExplorerItem(Workspace workspace, string serverPath)
        {
            SourceServerPath = serverPath;
            LocalPath = workspace.GetLocalItemForServerItem(serverPath);
            IsFolder = Directory.Exists(workspace.VersionControlServer.GetFile(serverPath));
        }

        public bool IsFolder { get; private set; }
        public string SourceServerPath { get; private set; }
        public string LocalPath { get; private set; }
    }
}
