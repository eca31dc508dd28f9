// Stand-in for the SharePoint 2007 object model (Microsoft.SharePoint.Administration and
// Microsoft.SharePoint.Search.Administration), not SharePoint itself: SPFarm.Local is the farm read
// from the XML file that the SPFARM environment variable names (see farm.xml), and only the members
// that spprobe2007 calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Server;
using Microsoft.SharePoint.Search.Administration;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Only Online, Disabled and Offline are defined in this stub, while SharePoint's
    /// SPObjectStatus also has Unprovisioning, Provisioning and Upgrading.
    /// </summary>
    public enum SPObjectStatus
    {
        Online,
        Disabled,
        Offline
    }

    /// <summary>
    /// Only the Default zone is defined in this stub, while SharePoint's SPUrlZone also has
    /// Intranet, Internet, Custom and Extranet.
    /// </summary>
    public enum SPUrlZone
    {
        Default
    }

    /// <summary>
    /// The farm of the file that SPFARM names; null where SPFARM is not set, as on a machine outside a farm.
    /// </summary>
    public class SPFarm
    {
        private static SPFarm local;

        internal SPAdministrationWebApplication AdministrationWebApplication;
        internal readonly ServerFarm ServerFarm = new ServerFarm();

        public static SPFarm Local
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SPFARM");
                if (local == null && !string.IsNullOrEmpty(path))
                {
                    local = new SPFarm(XElement.Load(path));
                }
                return local;
            }
        }

        public Version BuildVersion { get; }
        public SPServiceCollection Services { get; } = new SPServiceCollection();

        private SPFarm(XElement farm)
        {
            BuildVersion = Version.Parse((string)farm.Attribute("BuildVersion"));
            SPWebService contentService = new SPWebService { Name = "" };
            Services.Add(contentService);
            Services.Add(new SPSearchService { Name = "SPSearch" });
            foreach (XElement serverElement in farm.Elements("Server"))
            {
                SPServer server = new SPServer { Name = (string)serverElement.Attribute("Name") };
                foreach (XElement instanceElement in serverElement.Elements("ServiceInstance"))
                {
                    // The Service attribute names the farm service that the instance belongs to, if any.
                    SPService service = Services.FirstOrDefault(s => s.Name == (string)instanceElement.Attribute("Service"));
                    SPServiceInstance instance = service == null ? new SPServiceInstance() : service.NewInstance();
                    instance.Server = server;
                    instance.TypeName = (string)instanceElement.Attribute("TypeName");
                    instance.Status = Enum.Parse<SPObjectStatus>((string)instanceElement.Attribute("Status"));
                    server.ServiceInstances.Add(instance);
                    service?.Instances.Add(instance);
                }
            }
            foreach (XElement webApplication in farm.Elements("WebApplication"))
            {
                contentService.WebApplications.Add(new SPWebApplication(webApplication));
            }
            AdministrationWebApplication = new SPAdministrationWebApplication(farm.Element("AdministrationWebApplication"));
            foreach (XElement providerElement in farm.Elements("SharedServicesProvider"))
            {
                SharedResourceProvider provider = new SharedResourceProvider { Name = (string)providerElement.Attribute("Name") };
                provider.WebApplications.AddRange(providerElement.Elements("WebApplication").Select(w => contentService.WebApplications.First(a => a.Name == (string)w.Attribute("Name"))));
                ServerFarm.SharedResourceProviders.Add(provider);
            }
        }

        /// <summary>
        /// Whether the current DOMAIN\user is in the Farm Administrators group of Central Administration.
        /// </summary>
        public bool CurrentUserIsAdministrator()
        {
            string current = Environment.UserDomainName + "\\" + Environment.UserName;
            SPGroup farmAdministrators = AdministrationWebApplication.Sites[0].AllWebs[0].SiteGroups["Farm Administrators"];
            return farmAdministrators.Users.Any(u => string.Equals(u.LoginName, current, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SPServiceCollection : SPCollection<SPService>
    {
        public T GetValue<T>(string name) where T : SPService
        {
            return this.OfType<T>().FirstOrDefault(s => s.Name == name);
        }
    }

    public class SPService
    {
        public string Name { get; internal set; }
        public SPServiceInstanceCollection Instances { get; } = new SPServiceInstanceCollection();

        internal virtual SPServiceInstance NewInstance()
        {
            return new SPServiceInstance();
        }
    }

    public class SPServiceInstance
    {
        public string TypeName { get; internal set; }
        public SPObjectStatus Status { get; internal set; }
        public SPServer Server { get; internal set; }
    }

    public class SPServiceInstanceCollection : SPCollection<SPServiceInstance>
    {
    }

    public class SPServer
    {
        public string Name { get; internal set; }
        public SPServiceInstanceCollection ServiceInstances { get; } = new SPServiceInstanceCollection();
    }

    /// <summary>
    /// The farm's web service (named ""): its instances run on the servers, its web applications are the farm's.
    /// </summary>
    public class SPWebService : SPService
    {
        public static SPWebService ContentService
        {
            get { return SPFarm.Local.Services.GetValue<SPWebService>(""); }
        }

        public SPWebApplicationCollection WebApplications { get; } = new SPWebApplicationCollection();

        internal override SPServiceInstance NewInstance()
        {
            return new SPWebServiceInstance();
        }
    }

    public class SPWebServiceInstance : SPServiceInstance
    {
    }

    public class SPWebApplication
    {
        private readonly Uri url;

        internal SPWebApplication(XElement webApplication)
        {
            Name = (string)webApplication.Attribute("Name");
            url = new Uri((string)webApplication.Attribute("Url"));
            IisSettings[SPUrlZone.Default] = new SPIisSettings { AuthenticationMode = (string)webApplication.Attribute("AuthenticationMode") };
            ApplicationPool = new SPApplicationPool { Username = (string)webApplication.Attribute("ApplicationPoolUser") };
            foreach (XElement database in webApplication.Elements("ContentDatabase"))
            {
                ContentDatabases.Add(new SPContentDatabase(database));
            }
        }

        public string Name { get; }
        public string DisplayName
        {
            get { return Name; }
        }
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; } = new Dictionary<SPUrlZone, SPIisSettings>();
        public SPApplicationPool ApplicationPool { get; }
        public SPContentDatabaseCollection ContentDatabases { get; } = new SPContentDatabaseCollection();
        public SPSiteCollection Sites
        {
            get { return SPSiteCollection.Of<SPSiteCollection>(ContentDatabases.SelectMany(d => d.Sites)); }
        }

        /// <summary>
        /// The farm's web application at the scheme, host and port of the URL; null where there is none.
        /// </summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            return SPWebService.ContentService.WebApplications.FirstOrDefault(a => Uri.Compare(a.url, requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
        }
    }

    public class SPWebApplicationCollection : SPCollection<SPWebApplication>
    {
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(XElement webApplication) : base(webApplication)
        {
        }

        public static SPAdministrationWebApplication Local
        {
            get { return SPFarm.Local.AdministrationWebApplication; }
        }
    }

    public class SPIisSettings
    {
        public string AuthenticationMode { get; internal set; }
    }

    public class SPApplicationPool
    {
        public string Username { get; internal set; }
    }

    public class SPContentDatabase
    {
        internal SPContentDatabase(XElement database)
        {
            Name = (string)database.Attribute("Name");
            Server = (string)database.Attribute("Server");
            DatabaseConnectionString = (string)database.Attribute("ConnectionString");
            foreach (XElement site in database.Elements("Site"))
            {
                Sites.Add(new SPSite(site));
            }
        }

        public string Name { get; }
        public string Server { get; }
        public string DatabaseConnectionString { get; }
        public SPSiteCollection Sites { get; } = new SPSiteCollection();
        public int CurrentSiteCount
        {
            get { return Sites.Count; }
        }
    }

    public class SPContentDatabaseCollection : SPCollection<SPContentDatabase>
    {
    }

    /// <summary>
    /// The administration settings of the farm's site collection at the URL.
    /// </summary>
    public class SPSiteAdministration : IDisposable
    {
        private readonly SPSite site;

        public SPSiteAdministration(string url)
        {
            IEnumerable<SPWebApplication> webApplications = SPWebService.ContentService.WebApplications.Append(SPAdministrationWebApplication.Local);
            site = webApplications.SelectMany(a => a.Sites).FirstOrDefault(s => s.Url == url);
            if (site == null)
            {
                throw new FileNotFoundException("There is no site collection at " + url);
            }
        }

        public string OwnerLoginName
        {
            get { return site.Owner.LoginName; }
        }
        public string SecondaryContactLoginName
        {
            get { return site.SecondaryContact; }
        }
        public bool ReadLocked
        {
            get { return site.ReadLocked; }
        }
        public bool WriteLocked
        {
            get { return site.WriteLocked; }
        }
        public bool ReadOnly
        {
            get { return site.ReadOnly; }
        }

        /// <summary>
        /// Dispose releases nothing in this stub, unlike SharePoint, where disposing an
        /// SPSiteAdministration frees the resources it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.SharePoint.Search.Administration
{
    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// The search service ("SPSearch"): its instances are the server instances whose Service is SPSearch.
    /// </summary>
    public class SPSearchService : SPService
    {
        internal override SPServiceInstance NewInstance()
        {
            return new SPSearchServiceInstance();
        }
    }

    public class SPSearchServiceInstance : SPServiceInstance
    {
    }
}
