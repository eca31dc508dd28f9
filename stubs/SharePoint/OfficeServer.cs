// Stand-in for Microsoft Office SharePoint Server 2007 (Microsoft.Office.Server), not the product:
// ServerContext.Default holds, in its private field m_ServerFarm, the farm's shared services providers
// from the farm file, where SSP.EnumSSPs reads them by reflection.
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server
{
    public class ServerContext
    {
        private readonly ServerFarm m_ServerFarm = SPFarm.Local.ServerFarm;

        public static ServerContext Default
        {
            get { return new ServerContext(); }
        }
    }

    internal class ServerFarm
    {
        public List<SharedResourceProvider> SharedResourceProviders { get; } = new List<SharedResourceProvider>();
    }

    /// <summary>
    /// A shared services provider and the web applications that it serves.
    /// </summary>
    internal class SharedResourceProvider
    {
        public string Name { get; set; }
        public List<SPWebApplication> WebApplications { get; } = new List<SPWebApplication>();
    }
}

// Namespaces that spprobe2007 only names in a using line: one empty placeholder type each.
namespace Microsoft.Office.Server.Administration
{
    public class Placeholder
    {
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    public class Placeholder
    {
    }
}
