// Stand-in for the SharePoint 2007 object model (Microsoft.SharePoint), not SharePoint itself: site
// collections, webs, lists, folders, files and items as the farm file (farm.xml) describes them, with
// only the members that spprobe2007 calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// What the stand-in's collections share: a count, an index and enumeration.
    /// </summary>
    public class SPCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        internal void Add(T item)
        {
            items.Add(item);
        }

        internal static TCollection Of<TCollection>(IEnumerable<T> items) where TCollection : SPCollection<T>, new()
        {
            TCollection collection = new TCollection();
            collection.items.AddRange(items);
            return collection;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly string SecondaryContact;
        internal readonly bool ReadLocked;
        internal readonly bool WriteLocked;
        internal readonly bool ReadOnly;
        internal readonly SPGroupCollection Groups = new SPGroupCollection();
        internal readonly SPUserCollection Administrators = new SPUserCollection();

        internal SPSite(XElement site)
        {
            Url = (string)site.Attribute("Url");
            HostHeaderIsSiteName = (bool?)site.Attribute("HostHeaderIsSiteName") ?? false;
            Owner = new SPUser((string)site.Attribute("Owner"), null);
            SecondaryContact = (string)site.Attribute("SecondaryContact") ?? "";
            ReadLocked = (bool?)site.Attribute("ReadLocked") ?? false;
            WriteLocked = (bool?)site.Attribute("WriteLocked") ?? false;
            ReadOnly = (bool?)site.Attribute("ReadOnly") ?? false;
            foreach (XElement group in site.Elements("Group"))
            {
                SPGroup siteGroup = new SPGroup { Name = (string)group.Attribute("Name") };
                foreach (XElement user in group.Elements("User"))
                {
                    siteGroup.Users.Add(new SPUser(user));
                }
                Groups.Add(siteGroup);
            }
            foreach (XElement administrator in site.Elements("SiteAdministrator"))
            {
                Administrators.Add(new SPUser(administrator));
            }
            RootWeb = new SPWeb(site.Element("Web"), this, Url);
        }

        public string Url { get; }
        public bool HostHeaderIsSiteName { get; }
        public SPUser Owner { get; }
        public SPWeb RootWeb { get; }

        /// <summary>
        /// The root web, then every subsite below it.
        /// </summary>
        public SPWebCollection AllWebs
        {
            get { return SPWebCollection.Of<SPWebCollection>(RootWeb.WithSubsites()); }
        }

        /// <summary>
        /// The stand-in holds no unmanaged resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPSiteCollection : SPCollection<SPSite>
    {
    }

    public class SPWeb : IDisposable
    {
        private readonly SPSite site;
        private readonly List<SPWeb> subsites = new List<SPWeb>();
        private readonly Dictionary<string, SPFile> files = new Dictionary<string, SPFile>(StringComparer.OrdinalIgnoreCase);

        internal SPWeb(XElement web, SPSite site, string url)
        {
            this.site = site;
            Name = (string)web.Attribute("Name") ?? "";
            Url = url;
            MasterUrl = (string)web.Attribute("MasterUrl");
            Author = new SPUser((string)web.Attribute("Author"), null);
            HasUniquePerm = (bool?)web.Attribute("HasUniquePerm") ?? false;
            foreach (XElement list in web.Elements("List"))
            {
                Lists.Add(new SPList(list, this));
            }
            foreach (XElement subsite in web.Elements("Web"))
            {
                subsites.Add(new SPWeb(subsite, site, url + "/" + (string)subsite.Attribute("Name")));
            }
        }

        public string Name { get; }
        public string Url { get; }
        public string MasterUrl { get; }
        public SPUser Author { get; }
        public bool HasUniquePerm { get; }
        public SPListCollection Lists { get; } = new SPListCollection();
        public bool IsRootWeb
        {
            get { return site.RootWeb == this; }
        }
        public SPUserCollection SiteAdministrators
        {
            get { return site.Administrators; }
        }
        public SPGroupCollection SiteGroups
        {
            get { return site.Groups; }
        }

        /// <summary>
        /// The web's file or attachment at the URL, absolute or relative to the web; null where there is none.
        /// </summary>
        public SPFile GetFile(string strUrl)
        {
            // A URL with no file gives null here, unlike SharePoint, whose GetFile returns an
            // SPFile whose Exists is false rather than null.
            string relative = strUrl.StartsWith(Url + "/", StringComparison.OrdinalIgnoreCase) ? strUrl.Substring(Url.Length + 1) : strUrl;
            SPFile file;
            files.TryGetValue(relative, out file);
            return file;
        }

        internal SPFile AddFile(string relativeUrl, long length)
        {
            SPFile file = new SPFile { Url = relativeUrl, Name = relativeUrl.Substring(relativeUrl.LastIndexOf('/') + 1), Length = length };
            files.Add(relativeUrl, file);
            return file;
        }

        internal IEnumerable<SPWeb> WithSubsites()
        {
            return new[] { this }.Concat(subsites.SelectMany(w => w.WithSubsites()));
        }

        /// <summary>
        /// The stand-in holds no unmanaged resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWebCollection : SPCollection<SPWeb>
    {
    }

    public class SPUser
    {
        internal SPUser(string loginName, string name)
        {
            LoginName = loginName;
            Name = name ?? loginName;
        }

        internal SPUser(XElement user) : this((string)user.Attribute("Login"), (string)user.Attribute("Name"))
        {
        }

        public string LoginName { get; }
        public string Name { get; }

        public override string ToString()
        {
            return LoginName;
        }
    }

    public class SPUserCollection : SPCollection<SPUser>
    {
    }

    public class SPGroup
    {
        public string Name { get; internal set; }
        public SPUserCollection Users { get; } = new SPUserCollection();
    }

    public class SPGroupCollection : SPCollection<SPGroup>
    {
        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = this.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    throw new ArgumentException("Group cannot be found: " + name);
                }
                return group;
            }
        }
    }

    public class SPList
    {
        internal SPList(XElement list, SPWeb web)
        {
            // A new GUID each time the farm file is read, unlike SharePoint, where a list keeps
            // the same stored ID. So an ID is only good within one run of the program.
            ID = Guid.NewGuid();
            Title = (string)list.Attribute("Title");
            Author = new SPUser((string)list.Attribute("Author"), null);
            WriteSecurity = (int?)list.Attribute("WriteSecurity") ?? 1;
            EnableVersioning = (bool?)list.Attribute("EnableVersioning") ?? false;
            HasUniqueRoleAssignments = (bool?)list.Attribute("HasUniqueRoleAssignments") ?? false;
            EffectiveBasePermissions = (string)list.Attribute("Permissions");
            RootFolder = new SPFolder((string)list.Attribute("Url") ?? Title, web, ID);
            RootFolder.Load(list, this);
        }

        public Guid ID { get; }
        public string Title { get; }
        public SPUser Author { get; }
        public int WriteSecurity { get; }
        public bool EnableVersioning { get; }
        public bool HasUniqueRoleAssignments { get; }
        public string EffectiveBasePermissions { get; }
        public SPFolder RootFolder { get; }

        /// <summary>
        /// Every item and file of the list, in all its folders; the folders themselves are not items here.
        /// </summary>
        public SPListItemCollection Items
        {
            get { return SPListItemCollection.Of<SPListItemCollection>(RootFolder.ItemsBelow()); }
        }

        /// <summary>
        /// The items and folders directly in the query's folder.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only the query's Folder is read, and any CAML in the query is ignored. A query with
            // no Folder throws a NullReferenceException here, where SharePoint would search the
            // list's root folder.
            return SPListItemCollection.Of<SPListItemCollection>(query.Folder.Children);
        }
    }

    public class SPListCollection : SPCollection<SPList>
    {
        public SPList this[Guid uniqueID]
        {
            get { return this.First(l => l.ID == uniqueID); }
        }
    }

    public class SPFolder
    {
        internal readonly List<SPListItem> Children = new List<SPListItem>();

        internal SPFolder(string url, SPWeb parentWeb, Guid parentListId)
        {
            Url = url;
            ParentWeb = parentWeb;
            ParentListId = parentListId;
        }

        public string Url { get; }
        public SPWeb ParentWeb { get; }
        public Guid ParentListId { get; }

        /// <summary>
        /// Reads the folder's Folder, File and Item elements; an item's attachments are files of the web
        /// under the list's Attachments folder, in a folder named by the item's number in the list.
        /// </summary>
        internal void Load(XElement folder, SPList list)
        {
            foreach (XElement child in folder.Elements())
            {
                string name = (string)child.Attribute("Name");
                SPListItem item = new SPListItem { Name = name, Url = Url + "/" + name, EffectiveBasePermissions = (string)child.Attribute("Permissions") ?? list.EffectiveBasePermissions };
                if (child.Name == "Folder")
                {
                    item.Folder = new SPFolder(item.Url, ParentWeb, ParentListId);
                    item.Folder.Load(child, list);
                }
                else if (child.Name == "File")
                {
                    item.File = ParentWeb.AddFile(item.Url, (long)child.Attribute("Length"));
                }
                else
                {
                    string attachmentFolder = list.RootFolder.Url + "/Attachments/" + (list.Items.Count + 1) + "/";
                    item.Attachments.UrlPrefix = ParentWeb.Url + "/" + attachmentFolder;
                    foreach (XElement attachment in child.Elements("Attachment"))
                    {
                        item.Attachments.Add((string)attachment.Attribute("Name"));
                        ParentWeb.AddFile(attachmentFolder + (string)attachment.Attribute("Name"), (long)attachment.Attribute("Length"));
                    }
                }
                Children.Add(item);
            }
        }

        internal IEnumerable<SPListItem> ItemsBelow()
        {
            return Children.SelectMany(i => i.Folder == null ? new[] { i } : i.Folder.ItemsBelow());
        }
    }

    public class SPListItem
    {
        public string Name { get; internal set; }
        public string Url { get; internal set; }
        public SPFolder Folder { get; internal set; }
        public SPFile File { get; internal set; }
        public SPAttachmentCollection Attachments { get; } = new SPAttachmentCollection();
        public string EffectiveBasePermissions { get; internal set; }
    }

    public class SPListItemCollection : SPCollection<SPListItem>
    {
    }

    public class SPAttachmentCollection : SPCollection<string>
    {
        public string UrlPrefix { get; internal set; }
    }

    public class SPFile
    {
        public string Name { get; internal set; }
        public string Url { get; internal set; }
        public long Length { get; internal set; }
    }

    public class SPQuery
    {
        public SPFolder Folder { get; set; }
    }
}

// Namespaces that spprobe2007 only names in a using line: one empty placeholder type each.
namespace Microsoft.SharePoint.WebPartPages
{
    public class Placeholder
    {
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class Placeholder
    {
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public class Placeholder
    {
    }
}
