/*
 * Reports on a SharePoint farm to the console from command-line switches. Main turns the switches
 * into static flags, then runs the sections they select. The farm walk goes from
 * GetActiveWebServers, which prints the servers, to GetFarmDetails, which descends through web
 * applications, content databases, site collections, webs, lists and list folders. Each level
 * catches its own exceptions, so one failing object does not stop the rest of the walk. The
 * numbering across levels uses static counters that the parent level resets. The flags must be set
 * before the walk, because the walk methods read isServices, isGranular and isListItem directly;
 * other switches check farm administrator membership or send one typed query to a chosen content
 * database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.Office.Server;
using Microsoft.Office.Server.Administration;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.Win32;
using System.Data;
using SharePointAdmin;
using config;
using util;

namespace SPTool
{
    class SPFarmProbe
    {
        #region GLOBALS

        private string version = SPFarm.Local.BuildVersion.Major.ToString();
        /// <summary>
        /// The flags below are assigned only in Main's argument loop and keep their false defaults
        /// for any switch not given; the walk methods read several of them directly instead of
        /// taking parameters.
        /// </summary>
        private static bool isWebApplicationFlag = false;
        private static bool isUserFlag = false;
        private static bool isFarmFlag = false;
        private static bool isGranular = false;
        private static bool isListItem = false;
        private static bool isServices = false;
        private static bool isServApp = false;
        /// <summary>
        /// Set by any recognised switch, and also when there are no arguments, so that Main prints
        /// the help text only once in that case.
        /// </summary>
        private static bool wasAnyArgMatched = false;
        private static bool isAllFarmAdmins = false;
        private static bool isHelp = false;
        /// <summary>
        /// Filled from the argument after -user; the -farmadmins branch also passes it to
        /// IsFarmAdmin, where it is ignored because printList is true.
        /// </summary>
        private static string domainUserName = "";
        /// <summary>
        /// Stays empty unless -webapp is followed by a non-empty argument; GetFarmDetails treats an
        /// empty value as "report every web application".
        /// </summary>
        private static string webApplicationUrl = "";
        /// <summary>
        /// Numbers site collections within one content database; GetContentDatabaseDetails resets
        /// it to 0 after that database's sites, so each database starts again at 1.
        /// </summary>
        private static int sc_count = 0;
        /// <summary>
        /// Numbers named webs within one site collection; GetSiteCollectionDetails resets it before
        /// and after its AllWebs loop.
        /// </summary>
        private static int subsite_count = 0;
        /// <summary>
        /// Never reset, so web applications are numbered 1, 2, 3 across the whole run.
        /// </summary>
        private static int webapp_count = 0;
        private static bool issql = false;
        private static string query = "";

        /// <summary>
        /// Together with isGreaterThan2005, this is decided by the first content database that
        /// returns a non-empty version, and it then holds for every later database in the run.
        /// </summary>
        private static bool isSQLVersionFetched = false;
        private static string sqlVersion = string.Empty;
        /// <summary>
        /// True when that first version text does not contain "2005"; while it is false, including
        /// before any version is read, encryption and compression are not queried.
        /// </summary>
        private static bool isGreaterThan2005 = false;
		/// <summary>
		/// Makes sure the farm walk runs at most once, even when -farm, -granular and -webapp are
		/// combined.
		/// </summary>
		private static bool didExecute = false;
        #endregion

        #region FARM INFORMATION

        /// <summary>
        /// this method writes the farm version and the status of every farm server to the console
        /// </summary>
        public static void GetActiveWebServers()
        {
            // If no local farm object is returned, only a message is printed and none of the
            // server checks run.
            SPFarm myFarm = SPFarm.Local;

            if (myFarm != null)
            {
                Console.WriteLine("\n\nEnvironment Status " + Environment.NewLine);
                Console.WriteLine("SharePoint Version and Patch Level : " + myFarm.BuildVersion + Environment.NewLine);
                Console.WriteLine("Servers in the farm " + Environment.NewLine);
                
                 // Each instance of the content web service is reported with the name and status
                 // of the server that hosts it.
                 foreach (SPWebServiceInstance server in SPWebService.ContentService.Instances)
                {
                    Console.WriteLine("Server <" + server.Server.Name + "> Status : " + server.Status);
                    // Scans every service instance of this server, not only the web service
                    // instance being looped over.
                    if (IsServerRunningCA(server.Server.ServiceInstances))
                    {
                        Console.WriteLine("Central Administration service is running on server : " + server.Server.Name + "\n");
                    }
                    // isServices comes from -services; when the farm walk also runs, the
                    // per-server service list is printed here rather than in Main.
                    if (isServices)
                    {
                        Console.WriteLine("Services running on server: " + server.Server.Name + "\n");
                        foreach (SPServiceInstance service in server.Server.ServiceInstances)
                        {
                            // The status enum is compared through its text, so only instances
                            // whose status prints exactly as "Online" are listed.
                            if ((service.Status).ToString() == "Online")
                            {
                                Console.WriteLine(service.TypeName);
                            }
                        }
                        Console.WriteLine("");
                    }
                }
                Console.WriteLine("User Context : " + Environment.UserDomainName + "\\" + Environment.UserName);
                // Reports on the account the process runs as, which is the same account shown on
                // the previous line.
                Console.WriteLine("Is Current user Administrator of server farm : " + SPFarm.Local.CurrentUserIsAdministrator());
            }
            else
            {
                Console.WriteLine("SPFarm.Local returned null" + Environment.NewLine);
            }
        }
        /// <summary>
        /// Funtction to determine if the CA is running on the certain server
        /// </summary>
        /// <param name="coll"></param>
        /// <returns></returns>
        public static bool IsServerRunningCA(SPServiceInstanceCollection coll)
        {
            // Returns true at the first instance that is both online and has the exact type name
            // "Central Administration"; an empty collection or no match returns false.
            bool status = false;
            foreach (SPServiceInstance service in coll)
            {
                if ((service.Status).ToString() == "Online")
                {
                    if (service.TypeName == "Central Administration")
                    {
                        status = true;
                        break;
                    }
                }
            }
            return status;
        }


        #endregion
      
        #region WEB APPLICATION INFORMATION

        /// <summary>
        /// this method will give info about a specfied SPWebApplication
        /// </summary>
        /// <param name="webApp"></param>
        public static void GetWebApplicationDetails(SPWebApplication webApp)
        {
            try
            {
                // Incremented before printing, so the first web application is shown as 1.
                webapp_count++;
                Console.WriteLine("_______________________________________________________________________________________________________\n");
                Console.WriteLine(webapp_count + ".Web Application : " + webApp.DisplayName);
                // If the Default zone settings cannot be read, only the authentication line is
                // replaced by a message and the rest of the report continues.
                try
                {
                    SPIisSettings iisSettings = webApp.IisSettings[SPUrlZone.Default];
                    Console.WriteLine("  Authentication Mode : " + iisSettings.AuthenticationMode);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("*Exception occured in getting Authentication Mode " + ex.Message);
                }
                Console.WriteLine("  Application Pool Username : " + webApp.ApplicationPool.Username);
                SPContentDatabaseCollection contentDatabases = webApp.ContentDatabases;
                Console.WriteLine("  Number of Content Databases in Web Application : " + contentDatabases.Count);
                // Local numbering for the databases of this web application, passed on so each
                // database line shows 1, 2, 3.
                int count = 1;
                foreach (SPContentDatabase cdb in contentDatabases)
                {
                    Console.WriteLine("");
                    GetContentDatabaseDetails(cdb, count);
                    count++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("  Exception in getting web application details : " + ex.Message);
            }
        }

        /// <summary>
        /// this method will give info about specified content databases
        /// </summary>
        /// <param name="contentDB"></param>
        /// <param name="count"></param>
        public static void GetContentDatabaseDetails(SPContentDatabase contentDB, int count)
        {
            try
            {
                Console.WriteLine(" " + count + ".Content DB Name : " + contentDB.Name);
                Console.WriteLine("  Server\\Instance hosting content DB : " + contentDB.Server.ToString());
                // Find the version of the SQL Server being used.
                string sqlVersion = SSP.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "Version");
                // The version is printed only for the first database that returns non-empty text,
                // and the flag stops it from being read again as a cutoff for later databases.
                if (sqlVersion != string.Empty && !isSQLVersionFetched)
                {
                    // Newlines and tabs are turned into spaces so the version text prints on one
                    // console line.
                    sqlVersion = sqlVersion.Replace('\n', ' ');
                    sqlVersion = sqlVersion.Replace('\t', ' ');
                    Console.WriteLine("  SQL Version : " + sqlVersion);
                    // For example, version text containing "2005" sets false and later databases
                    // skip the encryption and compression lines; any other text sets true.
                    isGreaterThan2005 = (sqlVersion.IndexOf("2005") == -1);
                    isSQLVersionFetched = true;
                }

                // Pass the Content DB Connection String and the Content DB name to the function FindDBSize.
                string CDBSize = SSP.FindDBSize(contentDB.DatabaseConnectionString, contentDB.Name);
                // Leading spaces in the returned size text are removed before printing.
                Console.WriteLine("  Content DB size : " + CDBSize.TrimStart(' '));

                string contentDBFileGroup = SSP.FindContentDBFileGroup(contentDB.DatabaseConnectionString, contentDB.Name);
                Console.WriteLine("  Content DB Filegroup : " + contentDBFileGroup);

                string ContentDBPath = SSP.FindDBPhysicalLocation(contentDB.DatabaseConnectionString, contentDB.Name);
                Console.WriteLine("  Content DB physical location: " + ContentDBPath);

                string LogFilesPath = SSP.FindLogFilesPhysicalLocation(contentDB.DatabaseConnectionString, contentDB.Name);
                Console.WriteLine("  Log File physical location: " + LogFilesPath);

                string recoveryModel = SSP.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "Recovery");
                Console.WriteLine("  Content DB Recovery Model : " + recoveryModel);

                string dbStatus = SSP.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "Status");
                Console.WriteLine("  Content DB Status : " + dbStatus);

                string dbUserAccess = SSP.FindDBProperty(contentDB.DatabaseConnectionString, contentDB.Name, "UserAccess");
                Console.WriteLine("  Content DB User Access : " + dbUserAccess);

                string isClustered = SSP.FindServerProperty(contentDB.DatabaseConnectionString, contentDB.Name, "IsClustered");
                // Only the exact text "0" counts as not clustered; any other returned text,
                // including an empty one, is printed as Clustered.
                if (isClustered == "0")
                    isClustered = "Not Clustered";
                else
                    isClustered = "Clustered";
                Console.WriteLine("  Is SQL Instance Clustered : " + isClustered);
                if (isGreaterThan2005)
                {
                    // Each query has its own try, so a failure in the encryption query does not
                    // stop the compression query or the site collection listing.
                    try
                    {
                        string isDBEncrypted = SSP.IsDatabaseEncrypted(contentDB.DatabaseConnectionString, contentDB.Name);
                        Console.WriteLine("  Is Database Encrypted : " + isDBEncrypted);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception in getting encryption status : " + ex.Message);
                    }
                    try
                    {
                        string isDBCompressed = SSP.IsDatabaseCompressed(contentDB.DatabaseConnectionString, contentDB.Name);
                        Console.WriteLine("  Is Database Compressed : " + isDBCompressed);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception in getting encryption status : " + ex.Message);
                    }
                }

                Console.WriteLine("  Number of site collections in content DB : " + contentDB.CurrentSiteCount);
                SPSiteCollection siteCollection = contentDB.Sites;
                // Each SPSite from the enumeration is disposed right after its details are
                // printed.
                foreach (SPSite site in siteCollection)
                using (site)
                {
                    GetSiteCollectionDetails(site);
                }
                // Resets numbering so the next content database lists its site collections from 1.
                sc_count = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("  Exception in getting content db details : " + ex.Message);
            }
        }

        #endregion

        #region SITE COLLECTION INFORMATION

        /// <summary>
        /// this method will give info about all the site collection in specified SPSite
        /// </summary>
        /// <param name="siteCollection"></param>
        public static void GetSiteCollectionDetails(SPSite siteCollection)
        {
            try
            {
                // Incremented before printing; GetContentDatabaseDetails resets it after each
                // database.
                sc_count++;
                Console.WriteLine("\n  " + sc_count + ". Site Collection Url : " + siteCollection.Url);
                Console.WriteLine("     Host Header  : " + siteCollection.HostHeaderIsSiteName);
                // Only UnauthorizedAccessException is caught here; any other failure while reading
                // the owner goes to the outer catch and skips the rest of this site collection.
                try
                {
                    Console.WriteLine("     Owner : " + siteCollection.Owner);
                }
                catch (UnauthorizedAccessException unauth)
                {
                    Console.WriteLine("     *UnauthorizedAccessException occured in getting site owner, User " + Environment.UserDomainName + "\\" + Environment.UserName + " might not have access to the site collection." + unauth.Message);
                }

                // Opened from the site collection URL and disposed by the using block once the
                // admin and lock fields are printed.
                SPSiteAdministration spSiteAdmins = new SPSiteAdministration(siteCollection.Url);
                using (spSiteAdmins)
                {
                    Console.WriteLine("     Primary Admin Name : " + spSiteAdmins.OwnerLoginName);
                    // An empty secondary contact is shown as "Not Set".
                    string secondaryAdmin = spSiteAdmins.SecondaryContactLoginName.Length > 0 ? spSiteAdmins.SecondaryContactLoginName : "Not Set";

                    Console.WriteLine("     Secondary Admin Name : " + secondaryAdmin);
                    Console.WriteLine("     Read Locked : " + spSiteAdmins.ReadLocked);
                    Console.WriteLine("     Write Locked : " + spSiteAdmins.WriteLocked);
                    Console.WriteLine("     Read Only : " + spSiteAdmins.ReadOnly);
                }


                // The root web is reported separately and in its own try, so a failure there does
                // not prevent the subsite listing.
                try
                {
                    GetSiteDetails(siteCollection.RootWeb);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("     *Exception in getting root web site details : " + ex.Message);
                }

                // Reset so subsites are numbered from 1 within this site collection;
                // GetSiteDetails increments it only for webs with a non-empty name.
                subsite_count = 0;
                SPWebCollection allWebs = siteCollection.AllWebs;
                // One web, the root web, is excluded from the count, so the line appears only when
                // at least one other web exists.
                if (allWebs.Count - 1 > 0)
                    Console.WriteLine("     There are " + (allWebs.Count - 1) + " subsite(s) under site collection " + siteCollection.Url);
                // Each SPWeb from AllWebs is disposed after use, and each call to GetSiteDetails
                // has its own try, so one bad web does not end the loop.
                foreach (SPWeb site in allWebs)
                using (site)
                {
                    // Webs with an empty name are skipped here, so only named webs are reported in
                    // this loop.
                    if (site.Name.Length > 0)
                    {
                        try
                        {
                            GetSiteDetails(site);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("     *Exception in getting web site details : " + ex.Message);
                        }
                    }
                }
                subsite_count = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("     *Exception in getting site collection details : " + ex.Message);
            }
        }

        #endregion
		
        #region SUBSITE INFORMATION
        /// <summary>
        /// this method will give info about all the subsites of specified site.
        /// </summary>
        /// <param name="site"></param>
        public static void GetSiteDetails(SPWeb site)
        {
            try
            {
                // Holds the name length; if reading Name fails it stays 0, so the web is handled
                // like an unnamed web below.
                int subsite = 0;
                try
                {
                    subsite = site.Name.Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("     *Exception in getting site name length : " + ex.Message);
                }
                // A named web gets the full subsite block, a number from subsite_count, and the
                // deeper list indent (subsite true).
                if (subsite > 0)
                {
                    subsite_count++;
                    Console.WriteLine("\n     " + subsite_count + ".Sub Site : " + site.Url);
                    Console.WriteLine("         Default master page : " + site.MasterUrl);
                    try
                    {
                        Console.WriteLine("         Author : " + site.Author);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("*Exception Occured in Getting Author" + ex.Message);
                    }
                    Console.WriteLine("         Has unique permissions set : " + site.HasUniquePerm);
                    Console.Write("         Site Administrators : ");
                    SPUserCollection spColSiteadmin = site.SiteAdministrators;
                    // Comparing j with Count puts a comma between names but not after the last;
                    // three admins A, B, C print "A, B, C".
                    int j = 1;
                    foreach (SPUser spSiteadmin in spColSiteadmin)
                    {
                        Console.Write(spSiteadmin.Name);
                        if(j!=spColSiteadmin.Count)
                        Console.Write(", ");
                        j++;
                    }
                    Console.WriteLine("");
                    GetListsDetails(site.Lists, true);
                    // Adds a blank line only when item listing is off, because the item output
                    // already ends each item with its own blank line.
                    if (!isListItem)
                    {
                        Console.WriteLine("");
                    }
                }
                else if (site.IsRootWeb)
                {
                    GetListsDetails(site.Lists, false);
                    if (!isListItem)
                    {
                        Console.WriteLine("");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("         *Exception Occured in Getting Site Details " + ex.Message);
            }
        }
        #endregion

        #region LIST INFORMATION
        /// <summary>
        /// this method will give info about all the lists in the site.
        /// </summary>
        /// <param name="listCollection"></param>
        /// <param name="subsite"></param>
        public static void GetListsDetails(SPListCollection listCollection, bool subsite)
        {
            try
            {
                // Lists of a named subsite are indented nine spaces and lists of the root web
                // five, so they line up under their web's block.
                string spaceOffset = "";
                if (subsite)
                {
                    spaceOffset = "         ";
                }
                else
                {
                    spaceOffset = "     ";
                }

                // The list count is always printed; the per-list details below appear only with
                // -granular.
                Console.WriteLine(spaceOffset + "Lists Count : " + listCollection.Count);
                if (isGranular)
                {
                    int count = 1;
                    foreach (SPList splist in listCollection)
                    {
                        Console.WriteLine(spaceOffset + "  " + count + ".List Title : " + splist.Title);
                        try
                        {
                            Console.WriteLine(spaceOffset + "     Created by : " + splist.Author);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(spaceOffset + "  *Exception Occured in Getting Author" + ex.Message);
                        }
                        string writeSecurity = "";
                        // Values 1, 2 and 4 get a description; any other value prints an empty
                        // Write Security line.
                        if ((splist.WriteSecurity) == 1)
                        {
                            writeSecurity = "All users can modify all items";
                        }
                        if ((splist.WriteSecurity) == 2)
                        {
                            writeSecurity = "Users can modify only items that they create";
                        }
                        if ((splist.WriteSecurity) == 4)
                        {
                            writeSecurity = "Users cannot modify any list item";
                        }
                        Console.WriteLine(spaceOffset + "     Write Security : " + writeSecurity);
                        Console.WriteLine(spaceOffset + "     Is List Versioned : " + splist.EnableVersioning);
                        Console.WriteLine(spaceOffset + "     Has Unique Role Assignments Set : " + splist.HasUniqueRoleAssignments);  // To display role assignments on the lists.
                        Console.WriteLine(spaceOffset + "     Effective Base Permissions for current User : " + splist.EffectiveBasePermissions); // shows what permission is granted to the user on that current list.
                        Console.WriteLine(spaceOffset + "     List Items Count : " + splist.Items.Count);  // print out the count of the number of items in the list
                        // Has no effect unless -listitems was given; with it, the items are
                        // printed between this list's summary and the next list.
                        GetListsItemDetails(splist, subsite);
                        // Lists with no items get a blank line here, because no item output ends
                        // them with one.
                        if (splist.Items.Count == 0)
                        {
                            Console.WriteLine("");
                        }
                        count++;
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("     *Exception Occured in Getting List Details " + ex.Message);
            }
        }
        #endregion

        #region LIST ITEM INFORMATION
        /// <summary>
        /// this method will give the info about each item of every list
        /// </summary>
        /// <param name="list"></param>
        /// <param name="subsite"></param>
        public static void GetListsItemDetails(SPList list, bool subsite)
        {
            // Without -listitems this does nothing; with it, the walk starts at the list's root
            // folder at depth 0.
            if (isListItem)
            {
                try
                {
                    TraverseListFolder(list.RootFolder, 0, subsite);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("     *Exception Occured in Getting List Item Details " + ex.Message);
                }
            }
        }

        /// <summary>
        /// this method will reccurvisely traverse docs inside folders inside the specified list folder
        /// <param name="folder"></param>
        /// <param name="fmtCnt"></param>
        /// <param name="subsite"></param>
        /// </summary>
        public static void TraverseListFolder(SPFolder folder, int fmtCnt, bool subsite)
        {
            // The depth in fmtCnt picks the indent: depths 1 to 5 each add two spaces to the one
            // before, and depth 0 or any depth above 5 uses the shorter default indent.
            string formatString = "";
            string offset = "";
            int j;
            // Items of a named subsite get four extra spaces, to match the deeper list indent used
            // by GetListsDetails.
            if (subsite)
            {
                offset = "    ";
            }
            switch (fmtCnt)
            {
                case 1:
                    {
                        formatString = "             ";
                        break;
                    }
                case 2:
                    {
                        formatString = "               ";
                        break;
                    }
                case 3:
                    {
                        formatString = "                 ";
                        break;
                    }
                case 4:
                    {
                        formatString = "                   ";
                        break;
                    }
                case 5:
                    {
                        formatString = "                     ";
                        break;
                    }
                default:
                    {
                        formatString = "           ";
                        break;
                    }
            }
            formatString = formatString + offset;
            // Numbers only non-folder items of this folder; each recursive call has its own j, so
            // numbering restarts at 1 inside every subfolder.
            j = 0;
            // Scoping the query to the folder returns that folder's own contents, which is why
            // subfolders are handled by recursion below.
            SPQuery query = new SPQuery();
            query.Folder = folder;
            SPWeb web = null;
            try
            {
                web = folder.ParentWeb;
                // The list is looked up again from the folder's parent web by its list id, and the
                // query runs against it.
                SPListItemCollection items = web.Lists[folder.ParentListId].GetItems(query);

                for (int i = 0; i < items.Count; i++)
                {
                    SPListItem item = items[i];
                    // A folder item prints its URL and is descended one level deeper; folders get
                    // no number, permission line or blank line.
                    if (item.Folder != null)
                    {
                        Console.WriteLine(formatString + "Folder Name : " + item.Folder.Url);
                        TraverseListFolder(item.Folder, fmtCnt + 1, subsite);
                    }
                    else
                    {
                        // An item with an empty name prints only a numbered URL line, without file
                        // or attachment details.
                        if (item.Name != "")
                        {
                            Console.WriteLine(formatString + (++j) + ".Item Name : " + item.Name);
                            Console.WriteLine(formatString + "  Item URL : " + item.Url);
                            if (item.File != null)
                            {
                                SPFile file = item.File;

                                // The type is the text after the last dot: "report.v2.docx" prints
                                // ".DOCX File", and a name with no dot prints the whole name as
                                // the type.
                                string[] fileName = file.Name.Split('.');
                                if (fileName.Length > 0)
                                    Console.WriteLine(formatString + "  File Type : ." + fileName[fileName.Length - 1].ToUpper() + " File");
                                // The unit is the largest of megabytes, kilobytes and bytes for
                                // which the converter gives a non-zero value.
                                if (SizeConverter.ConvertBytesToMB(file.Length) != 0)
                                    Console.WriteLine(formatString + "  File Size : " + SizeConverter.ConvertBytesToMB(file.Length) + " Megabytes");
                                else if (SizeConverter.ConvertBytesToKB(file.Length) != 0)
                                    Console.WriteLine(formatString + "  File Size : " + SizeConverter.ConvertBytesToKB(file.Length) + " Kilobytes");
                                else
                                    Console.WriteLine(formatString + "  File Size : " + file.Length + " Bytes");
                            }
                            // Items without a file are checked for attachments instead; each
                            // attachment is fetched from the web by joining the collection's
                            // UrlPrefix with the attachment name.
                            if (item.File == null)
                            {
                                SPAttachmentCollection attachments = item.Attachments;
                                if (attachments.Count > 0)
                                {
                                    Console.WriteLine(formatString + "  Has Attachment : TRUE");
                                    foreach (string attachment in attachments)
                                    {
                                        SPFile file = web.GetFile(attachments.UrlPrefix + attachment);
                                        if (file != null)
                                        {
                                            Console.WriteLine(formatString + "  Attachment Path : " + file.Url);

                                            string[] fileName = file.Name.Split('.');
                                            if (fileName.Length > 0)
                                                Console.WriteLine(formatString + "  File Type : ." + fileName[fileName.Length - 1].ToUpper() + " File");
                                            if (SizeConverter.ConvertBytesToMB(file.Length) != 0)
                                                Console.WriteLine(formatString + "  File Size : " + SizeConverter.ConvertBytesToMB(file.Length) + " Megabytes");
                                            else if (SizeConverter.ConvertBytesToKB(file.Length) != 0)
                                                Console.WriteLine(formatString + "  File Size : " + SizeConverter.ConvertBytesToKB(file.Length) + " Kilobytes");
                                            else
                                                Console.WriteLine(formatString + "  File Size : " + file.Length + " Bytes");
                                        }
                                    }
                                }
                                else
                                {
                                    Console.WriteLine(formatString + "  Has Attachment : FALSE");
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine(formatString + (++j) + ".Item URL : " + item.Url);
                        }
                        // Every non-folder item ends with its permissions and a blank line, which
                        // is why callers add blank lines only when item listing is off.
                        Console.WriteLine(formatString + "  Effective Base Permissions : " + item.EffectiveBasePermissions);
                        Console.WriteLine("");
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in getting list items : " + ex.Message);
            }
        }
        #endregion

        #region FARM INFORMATION

        /// <summary>
        /// this method will give info about all the webapp in the farm or a specfied webApp
        /// </summary>
        public static void GetFarmDetails()
        {
            try
            {
                SPFarm farm = SPFarm.Local;
                // The farm's web service supplies the web applications walked when no URL was
                // given.
                SPWebService webService = farm.Services.GetValue<SPWebService>("");
                // With no -webapp URL every web application is reported; otherwise only the one
                // found for that URL.
                if (webApplicationUrl == "")
                {
                    foreach (SPWebApplication webApp in webService.WebApplications)
                    {
                        GetWebApplicationDetails(webApp);
                    }
                }
                else
                {
                    try
                    {
                        // A malformed URL makes the Uri constructor throw, and a failed lookup is
                        // caught the same way; both print a message and report nothing.
                        Uri uri = new Uri(webApplicationUrl);
                        SPWebApplication webApp = SPWebApplication.Lookup(uri);
                        GetWebApplicationDetails(webApp);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("     *Exception occured in finding WebApplication." + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("     *Exception occured in getting farm details " + ex.Message);
            }
        }
        #endregion
		
		#region CONFIGURATION WIZARD
        /// <summary>
        ///     Returns a string with ConfigDBName@SQLServer@SQLInstanceName
        ///     Also checks if the passed in user is a farm admin. 
        /// </summary>
        public static string GetConfigWizardData(string userAccountToBeVerified, out bool isFarmAdmin, out int status)
        {
            // The out values are set before the try so they are defined even on failure: status 0
            // means success and -1 means an exception.
            isFarmAdmin = false;
            string dbName = string.Empty;
            status = 0;

            try
            {
                // IsFarmAdmin catches its own exceptions, so status becomes -1 only through
                // GetConfigDBName, for example when its registry value is missing and the split
                // fails.
                isFarmAdmin = IsFarmAdmin(userAccountToBeVerified, false);
                dbName = GetConfigDBName();
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in GetConfigWizardData() " + ex.Message);
                status = -1;
            }
            return dbName;
        }

        public static bool IsFarmAdmin(string loginName, bool printList)
        {
            bool result = false;

            try
            {
                // The group is read from the first web of the first site collection of the central
                // administration application, under the group name "Farm Administrators".
                SPGroup faGroup = SPAdministrationWebApplication.Local.Sites[0].AllWebs[0].SiteGroups["Farm Administrators"];

                // In list mode every member's login is printed with a number and the method
                // returns false; loginName is not used.
                if (printList)
                {
                    int i = 1;
                    foreach (SPUser user in faGroup.Users)
                    {
                        Console.WriteLine(i + ". " + user.LoginName);
                        i++;
                    }
                }
                else
                {
                    foreach (SPUser user in faGroup.Users)
                    {
                        if (user.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in Getting Farm Administrator List. " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Use Registry to find the configDB and give back the info in the format 
        /// ConfigDBName@SQLServer@SQLInstanceName
        /// </summary>
        public static string GetConfigDBName()
        {
            // registry key base 
            string baseKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\12.0\\Secure\\ConfigDB";
            // The dsn value is read from a fixed machine key and parsed by position: the server
            // part must come first and the database part second.
            string dsnValue = (string)Registry.GetValue(baseKey, "dsn", null);

            // For example "Data Source=SRV\INST;Initial Catalog=Cfg" gives "Cfg@SRV@INST", and a
            // server without a backslash gives "Cfg@SRV@"; fewer than two parts makes the indexing
            // throw.
            string[] dsnSettings = dsnValue.Split(';');
            string[] serverSetting = dsnSettings[0].Split('=');
            string[] databaseSetting = dsnSettings[1].Split('=');
            string databaseName = databaseSetting[1];
            // The instance is the text after the first backslash of the server value, and the host
            // is the text before it.
            string instanceName = serverSetting[1].IndexOf('\\') >= 0 ? serverSetting[1].Substring(serverSetting[1].IndexOf('\\') + 1) : string.Empty;

            string hostname = serverSetting[1].Split('\\')[0];

            // Concatenated db name with SQL Server and Instance Name
            return databaseName + "@" + hostname + "@" + instanceName;
        }
		#endregion

        #region USAGE HELP
        /// <summary>
        /// this method will print the help contents to use the tool.
        /// </summary>
        public static void PrintHelp()
        {
            // Prints usage only; Main decides whether help is needed and the program continues
            // after printing it.
            Console.WriteLine("\nspprobe2007 [-help] [-farm] [-granular] [-webapp] [-sql] [-services] [-listitems] [-user] [-servapp]. \n");
            Console.WriteLine("-help      : Provides help on the tool usage. \n");
            Console.WriteLine("-farm      : Gets information about the compete SharePoint farm. \n");
            Console.WriteLine("-granular  : Gets detailed information about the compete SharePoint farm. \n");
            Console.WriteLine("-webapp    : Provides information about the webapp specified as the next argument. \n");
            Console.WriteLine("-sql       : Opens up an SQL interface to write queries to interact with SQL backend. \n");
            Console.WriteLine("-services  : Provides the list of services running on each server in the farm. \n");
            Console.WriteLine("-listitems : Gets detailed information all items in the list, including permissions. \n");
            Console.WriteLine("-user      : Validates if the passed user is a Farm Administrator. \n");
            Console.WriteLine("-servapp   : Gets detailed information of Shared Service Applications along with Service Application Database access and status. \n");
            Console.WriteLine("-farmadmins: Get the list of all the farm administrators in the sharePoint farm. \n");
		}
        #endregion

        #region MAIN FUNCTION [ ENTRY POINT OF THE TOOL ]
        /// <summary>
        /// this method will test the input arguements for different flags and either give the farm details, or open up the SQL interface, or the webapp details
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        [STAThread]
        static int Main(string[] args)
        {
            // With no arguments the help is printed and the matched flag is set, so the check
            // after the loop does not print it a second time.
            if (args.Length == 0)
            {
                PrintHelp();
                wasAnyArgMatched = true;
            }

            // Echoes the command line; the newline is written only by the next output, as none is
            // written here.
            Console.Write("Command Line : spprobe2007.exe ");
            for (int i = 0; i < args.Length; i++)
            {
                Console.Write(args[i] + " ");
                // The value after -user is not skipped by the loop, so it is also compared against
                // the switch names on the next pass.
                if (args[i] == "-user")
                {
                    isUserFlag = true;
                    wasAnyArgMatched = true;
                    try
                    {
                        // When -user is the last argument, reading the next one throws
                        // IndexOutOfRangeException, which is caught to print usage and return -1.
                        if (args[i + 1] != "")
                        {
                            domainUserName = args[i + 1];
                            // The name must have a single backslash and no doubled one: "DOM\x"
                            // passes, while "x" and "DOM\\x" print the format message and return
                            // -1.
                            if (!domainUserName.Contains("\\") || domainUserName.Contains("\\\\"))
                            {
                                Console.WriteLine("User name should be in the format \"Domain\\UserName\" . ");
                                return -1;
                            }
                        }
                    }
                    catch (IndexOutOfRangeException exIndex)
                    {
                        Console.WriteLine("Please provide the user name to be checked for Farm Admin. " + exIndex.Message);
                        Console.WriteLine("Usage : spprobe2007.exe [-user [\"domain\\userAccount\"] | -farm ] <-granular> | [-sql]");
                        return -1;
                    }
                }

                if (args[i] == "-webapp")
                {
                    isWebApplicationFlag = true;
                    wasAnyArgMatched = true;
                    try
                    {
                        // An empty argument after -webapp leaves the URL empty, so GetFarmDetails
                        // falls back to every web application.
                        if (args[i + 1] != "")
                        {
                            webApplicationUrl = args[i + 1];
                        }
                    }
                    catch (IndexOutOfRangeException exIndex)
                    {
                        Console.WriteLine("Please provide the web application URL. " + exIndex.Message);
                        Console.WriteLine("Usage : spprobe2007.exe [-webapp [\"URL of the web Application\"] | -farm ] <-granular> | [-sql]");
                        return -1;
                    }
                }

                if (args[i] == "-farmadmins")
                {
                    isAllFarmAdmins = true;
                    wasAnyArgMatched = true;
                }

                if (args[i] == "-farm")
                {
                    isFarmFlag = true;
                    wasAnyArgMatched = true;
                }

                if (args[i] == "-granular")
                {
                    isGranular = true;
                    wasAnyArgMatched = true;
                }

                if (args[i] == "-sql")
                {
                    issql = true;
                    wasAnyArgMatched = true;
                }

                if (args[i] == "-listitems")
                {
                    isListItem = true;
                    wasAnyArgMatched = true;
                }

                if (args[i] == "-services")
                {
                    isServices = true;
                    wasAnyArgMatched = true;
                }

                if (args[i] == "-servapp")
                {
                    isServApp = true;
                    wasAnyArgMatched = true;
                }

                if (args[i] == "-help")
                {
                    isHelp = true;
                    wasAnyArgMatched = true;
                }
            }

            // Reached when only unknown switches were given; help is printed and, with every flag
            // still false, Main ends with 0.
            if (!wasAnyArgMatched)
            {
                PrintHelp();
            }

            if (isHelp)
            {
                PrintHelp();
            }
            #region Arguement to Check
            // The sections below run in this fixed order, whatever order the switches were given
            // in.
            if (isUserFlag)
            {
                string result = (IsFarmAdmin(domainUserName, false)) ? " is a Farm Administrator" : " is NOT a Farm Administrator";
                Console.WriteLine("The User Account " + domainUserName + result);
            }

            if (isAllFarmAdmins)
            {
                Console.WriteLine("List of Farm Administrator Accounts ");
                // Called in list mode, so the given user name is not checked.
                IsFarmAdmin(domainUserName, true);
            }

            // Whichever of -farm, -granular or -webapp comes first in this order runs the walk;
            // the others only set didExecute, since their effect is through isGranular and
            // webApplicationUrl read during the walk.
            if (isFarmFlag)
            {
				if(!didExecute)
				{
                GetActiveWebServers();
                GetFarmDetails();
                Console.WriteLine("_______________________________________________________________________________________________________\n");
				didExecute = true;
				}
            }

            if (isGranular)
            {
				if(!didExecute)
				{
					GetActiveWebServers();
					GetFarmDetails();
					Console.WriteLine("_______________________________________________________________________________________________________\n");
            
				}
				didExecute = true;
            }

            if (isWebApplicationFlag)
            {
				if(!didExecute)
				{
					GetActiveWebServers();
					GetFarmDetails();
				}
				didExecute = true;
            }

            // Without an earlier walk only the servers and their services are printed here; after
            // a walk they were already printed, because GetActiveWebServers reads isServices.
            if (isServices)
            {
				if(!didExecute)
				{
					GetActiveWebServers();
				}
                
                Console.WriteLine("_______________________________________________________________________________________________________");
                SSP.EnumerateSearchServiceApplications();
                Console.WriteLine("_______________________________________________________________________________________________________");
                // The SSP enumeration runs here only when the version check passes, -granular is
                // given and no single web application was asked for.
                if (VersionChecker.IsSP2007())
                {
                    if (isGranular && !isWebApplicationFlag)
                    {
                        SSP.EnumSSPs();
                    }
                }
            }

            // Runs on its own switch, whatever the other flags are.
            if (isServApp)
            {
                SSP.EnumSSPs();
            }

            // Every content database in the farm is listed with a number starting at 1, in the
            // order it is added to listContentDB, so the choice minus one is the list index.
            if (issql)
            {
                SPFarm farm = SPFarm.Local;
                SPWebService webService = farm.Services.GetValue<SPWebService>("");
                int count = 1;
                List<SPContentDatabase> listContentDB = new List<SPContentDatabase>();
                Console.WriteLine("Available content databases in the farm. \n");
                foreach (SPWebApplication webApp in webService.WebApplications)
                {
                    SPContentDatabaseCollection contentDatabases = webApp.ContentDatabases;
                    foreach (SPContentDatabase cdb in contentDatabases)
                    {
                        Console.WriteLine(" " + count + ".  " + cdb.Name);
                        listContentDB.Add(cdb);
                        count++;
                    }
                }
                Console.Write("\nSelect the content DB to Query : ");
                string choice = Console.ReadLine();
                int result = 0;
                // For example, with three databases the input "2" selects listContentDB[1]; a
                // non-integer, 0 or 4 prints a message and no query is sent.
                if (int.TryParse(choice, out result))
                {
                    if (result > 0 && result <= listContentDB.Count)
                    {
                        SPContentDatabase choiceContentDB = listContentDB[result - 1];
                        Console.WriteLine("\nWrite the query and end it by pressing enter ");
                        // One line is read and passed as typed, with the chosen database's
                        // connection string.
                        query = Console.ReadLine();

                        SSP.QuerySQLBackend(query, choiceContentDB.DatabaseConnectionString);
                    }
                    else
                    {
                        Console.WriteLine("Invalid Input. Re run the tool and select appropriate content DB in range.");
                    }
                }
                else
                {
                    Console.WriteLine("Invalid Input enter integer choice. Re run the tool and select appropriate content DB.");
                }
            }
            #endregion
            // Returns 0 even when sections printed exceptions; -1 comes only from a bad -user or
            // -webapp argument.
            return 0;
        }
        #endregion
    }
}
