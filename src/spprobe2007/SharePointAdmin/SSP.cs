/*
 * Collects facts about a SharePoint farm and its SQL Server back end, and prints them to the
 * console. The two enumeration methods walk farm objects. One reads shared service providers by
 * reflection, on SharePoint 2007 only. The other lists search service instances. Each Find and Is
 * method opens its own connection from a connection string the caller supplies, runs one query
 * against a named database or the server, and returns one value as text. When the query fails they
 * return an empty string or a "Not" label. QuerySQLBackend runs any SQL text and writes every
 * result set as padded columns to result.log, with widths from FormatSpace; error messages pass
 * the connection string through SafeConnectionString so the password is left out.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Collections;
using Microsoft.Office.Server;
using Microsoft.SharePoint.Search.Administration;
using Microsoft.SharePoint.Administration;
using config;

namespace SharePointAdmin
{
    /// <summary>
    /// Summary description for SSP
    /// </summary>
    public class SSP
    {

        /// <summary>
        /// Enum SSPs on the server
        /// http://msdn.microsoft.com/en-us/library/ms501843.aspx
        /// </summary>
        public static void EnumSSPs()
        {
            // Runs only when the local farm's build major version is 12; on any other version, or
            // when the version can't be read, the whole body is skipped.
            if (VersionChecker.IsSP2007())
            {
                // Everything inside depends on non-public SharePoint members and on casts to
                // IEnumerable, so any failure here lands in the catch below (a missing member, a
                // null value, a cast that gives null).
                try
                {
                    // Get the server context for SSP Admin site.
                    ServerContext current = ServerContext.Default;

                    // Retrieving ServerFarm object through Reflection and SharedResourceProviders property.
                    object objServerFarm = current.GetType().GetField("m_ServerFarm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(current);
                    // If the private field or this property doesn't exist, the reflection lookup
                    // returns null and the chained GetValue call throws into the catch.
                    object objSharedResourceProviders = objServerFarm.GetType().GetProperty("SharedResourceProviders").GetValue(objServerFarm, null);

                    // Switching From "ArrayList" to IEnumerator
                    foreach (object objSharedServiceProvider in objSharedResourceProviders as System.Collections.IEnumerable)
                    {
                        // Getting the SSP name
                        string sspName = objSharedServiceProvider.GetType().GetProperty("Name").GetValue(objSharedServiceProvider, null) as string;
                        Console.WriteLine("\nShared Service Provider Name : " + sspName);

                        // Getting the WebApplication Details (SPWebApplicationCollection).
                        object webApplications = objSharedServiceProvider.GetType().GetProperty("WebApplications").GetValue(objSharedServiceProvider, null);
                        Console.WriteLine("\nApplications served by  SSP : " + sspName + "");
                        Console.WriteLine("");
                        // Numbering restarts at 1 for each provider, so each provider's list of
                        // web applications is counted on its own.
                        int i = 1;
                        // A value that isn't enumerable becomes null through the as-cast, and the
                        // foreach then throws into the catch.
                        foreach (object webApplication in webApplications as System.Collections.IEnumerable)
                        {
                            // Post-increment prints the current number and then advances it, so
                            // the first application shows as 1, the second as 2.
                            Console.WriteLine("  " + i++ + ". Web Application Name - " + webApplication.GetType().GetProperty("Name").GetValue(webApplication, null));
                        }
                        // The separator line closes each provider's block before the next provider
                        // starts.
                        Console.WriteLine("_______________________________________________________________________________________________________\n");
                    }
                }
                catch (Exception ex)
                {
                    // Reached on any exception in the block above, not only on a later SharePoint
                    // version; the text is fixed and the exception itself is not printed.
                    Console.WriteLine("SharePoint 2010 ");
                }
            }

        }

        /// <summary>
        /// Looks up the farm service registered as SPSearch. It prints each of its instances with
        /// type name and status until it meets the first online SPSearchServiceInstance, and then
        /// prints that instance's type name.
        /// </summary>
        public static void EnumerateSearchServiceApplications()
        {
            try
            {
                Console.WriteLine("\nSPServiceInstance Details. \n");
                //Get the search service 
                SPSearchService searchService = SPFarm.Local.Services.GetValue<SPSearchService>("SPSearch");
                string serviceName = string.Empty;
                SPSearchServiceInstance querySvcInstance = null;
                // Guards the case where the lookup finds no service by that name; then only the
                // heading above is printed.
                if (null != searchService)
                {
                    int counter = 1;
                    foreach (SPServiceInstance svcinstance in searchService.Instances)
                    {
                        Console.WriteLine("SPServiceInstance " + counter + " : " + svcinstance.TypeName + "  Status : " + svcinstance.Status);
                        // The break stops at the first match, so instances after it are not
                        // printed and counter is not advanced for the matched one.
                        if (svcinstance is SPSearchServiceInstance && svcinstance.Status == SPObjectStatus.Online)
                        {
                            querySvcInstance = svcinstance as SPSearchServiceInstance;
                            break;
                        }
                        counter++;
                    }
                    // Stays null when no instance was both a search instance and online (for
                    // example all of them disabled), so no name line appears.
                    if (null != querySvcInstance)
                    {
                        serviceName = querySvcInstance.TypeName;
                        Console.WriteLine("\nName of Help Search : " + serviceName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the farm lookups ends the listing; only its message is
                // printed and nothing is returned.
                Console.WriteLine("*Exception caught in EnumerateSearchServiceApplications : " + ex.Message);
            }
        }


        /// <summary>
        /// On Given database server find out the size of database 
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <returns></returns>
        public static string FindDBSize(string connectionstring, string contentDBname)
        {
            // Stays empty unless the query returns at least one row, so callers get an empty
            // string both on failure and when nothing matches.
            string result = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;
                    // sp_helpdb's first result set holds one summary row for the database; column
                    // index 1 of that row is its db_size text, read below.
                    sqlComm.CommandText = "exec sp_helpdb @dbname";
                    // A null name is sent as an empty string rather than as a null parameter
                    // value.
                    sqlComm.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);
                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    // One DataTable is added per result set the command returns; the checks below
                    // make sure the first table and its first row exist before indexing.
                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            result = tds.Tables[0].Rows[0][1].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The password is stripped from the connection string before it is logged, and the
                // result is reset to empty.
                Console.WriteLine(" Exception in getting conent DB size using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                result = string.Empty;
            }
            return result;
        }


        /// <summary>
        /// On Given database server find out the physical location of database 
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <returns></returns>
        public static string FindDBPhysicalLocation(string connectionstring, string contentDBname)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;
                    // sys.master_files has one row per file of every database, and this filter
                    // compares the given text with each file's logical name; the first matching
                    // row's physical_name is returned.
                    sqlComm.CommandText = "SELECT physical_name  FROM sys.master_files where name = @dbname";
                    sqlComm.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);
                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            result = tds.Tables[0].Rows[0][0].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB location using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// On Given database server find out the physical location of the log file 
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <returns></returns>
        public static string FindLogFilesPhysicalLocation(string connectionstring, string contentDBname)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;
                    // Same sp_helpdb call as FindDBSize, but the value comes from the second
                    // result set, which lists the database's files one per row.
                    sqlComm.CommandText = "exec sp_helpdb @dbname";
                    sqlComm.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);
                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            // Reads row index 1 (the second file) and column index 2 of the second
                            // result set. Only the first set's row count is checked, so if the
                            // second set has fewer rows the indexer throws and the catch returns
                            // an empty string.
                            result = tds.Tables[1].Rows[1][2].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB location using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                result = string.Empty;
            }
            return result;
        }
        
        /// <summary>
        /// On Given database server find out a property of database 
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <param name="property">Recovery</param>
        /// <returns></returns>
        public static string FindDBProperty(string connectionstring, string contentDBname, string property)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;
                    sqlComm.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);
                    // Picks one of four fixed query texts by a case-sensitive match on property.
                    // Recovery, Status and UserAccess read DATABASEPROPERTYEX for the named
                    // database; Version ignores the name and returns @@VERSION. Any other value
                    // leaves CommandText empty, so Fill throws and an empty string comes back.
                    if (property == "Recovery")
                    {
                        sqlComm.CommandText = "SELECT DATABASEPROPERTYEX(name, 'Recovery') FROM   master.dbo.sysdatabases where name = @dbname";
                    }
                    if (property == "Status")
                    {
                        sqlComm.CommandText = "SELECT DATABASEPROPERTYEX(name, 'Status') FROM   master.dbo.sysdatabases where name = @dbname";
                    }
                    if (property == "UserAccess")
                    {
                        sqlComm.CommandText = "SELECT DATABASEPROPERTYEX(name, 'UserAccess') FROM   master.dbo.sysdatabases where name = @dbname";
                    }
                    if (property == "Version")
                    {
                        sqlComm.CommandText = "select @@VERSION";
                    }

                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            // First column of the first row. A name not found in sysdatabases
                            // gives no rows, so the result stays empty.
                            result = tds.Tables[0].Rows[0][0].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting conent DB size property using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// On Given database server find out a server property 
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <returns></returns>
        public static string FindServerProperty(string connectionstring, string contentDBname, string property)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;
                    // Only "IsClustered" sets a query; any other property leaves the command
                    // without text, Fill throws and the result is empty.
                    if (property == "IsClustered")
                    {
                        sqlComm.CommandText = "SELECT SERVERPROPERTY('IsClustered')";
                    }

                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            // The value is converted with ToString, so a clustered instance gives
                            // "1" and a non-clustered one "0".
                            result = tds.Tables[0].Rows[0][0].ToString();
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB size using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// //Find the filegroup created for conent DB
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <returns></returns>
        public static string FindContentDBFileGroup(string connectionstring, string contentDBname)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;
                    // USE needs an identifier, not a parameter, so the name is wrapped in double
                    // quotes with any embedded quote doubled; the name a"b becomes "a""b".
                    string quotedName = "\"";
                    quotedName += (contentDBname ?? string.Empty).Replace("\"", "\"\"");
                    quotedName += "\"";
                    // USE and the SELECT go in one batch on this connection, so the catalog views
                    // are read in the content database. The first filegroup row's name is
                    // returned, with no ordering applied.
                    sqlComm.CommandText = "use " + quotedName;
                    sqlComm.CommandText += " SELECT fg.name AS [File_Group_Name] FROM sys.database_files sdf INNER JOIN sys.filegroups fg ON sdf.data_space_id=fg.data_space_id";
                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            result = tds.Tables[0].Rows[0][0].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting content DB filegroup using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// //Check if the content database is encrypted
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <returns></returns>
        public static string IsDatabaseEncrypted(string connectionstring, string contentDBname)
        {
            // result starts at 0 and only a returned row changes it, so both a missing row and an
            // error end as "Not Encrypted".
            int result = 0;
            string finalResult = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;

                    // Only key rows with state above 1 for the named database are returned; an
                    // unknown name makes DB_ID NULL, which matches no row.
                    sqlComm.CommandText = "SELECT encryption_state FROM sys.dm_database_encryption_keys WHERE database_id = (SELECT DB_ID(@dbname)) AND encryption_state > 1";
                    sqlComm.Parameters.AddWithValue("@dbname", contentDBname ?? string.Empty);
                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            // encryption_state is an int column, so the direct unboxing cast
                            // holds.
                            result = (int)(tds.Tables[0].Rows[0][0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting encryption state for content DB using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                // This empty value is replaced below, since result is still 0 at that point.
                finalResult = string.Empty;
            }

            // Only state 3 counts as encrypted; for example, state 2 (encryption still under way)
            // reports "Not Encrypted".
            if (result == 3)
            {
                finalResult = "Encrypted";
            }
            else
            {
                finalResult = "Not Encrypted";
            }
            return finalResult;
        }


        /// <summary>
        /// //Check if the content database is compressed
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="contentDBname"></param>
        /// <returns></returns>
        public static string IsDatabaseCompressed(string connectionstring, string contentDBname)
        {
            int result = 0;
            string finalResult = string.Empty;
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
                {
                    sqlConnection.Open();
                    SqlCommand sqlComm = new SqlCommand();
                    sqlComm.Connection = sqlConnection;

                    // Quoted the same way as in FindContentDBFileGroup, because USE takes an
                    // identifier.
                    string quotedName = "\"";
                    quotedName += (contentDBname ?? string.Empty).Replace("\"", "\"\"");
                    quotedName += "\"";
                    sqlComm.CommandText = "use " + quotedName;
                    // Counts the content database's partitions that have any data compression.
                    // COUNT(*) returns an int, so the cast at the read below holds.
                    sqlComm.CommandText += " SELECT COUNT(*) FROM sys.partitions WHERE data_compression > 0";
                    SqlDataAdapter da = new SqlDataAdapter(sqlComm);
                    DataSet tds = new DataSet();

                    da.Fill(tds);
                    if (tds.Tables.Count > 0)
                    {
                        if (tds.Tables[0].Rows.Count > 0)
                        {
                            result = (int)(tds.Tables[0].Rows[0][0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" Exception in getting encryption state for content DB using ConnectionString   " + SafeConnectionString(connectionstring) + " Message : " + ex.Message);
                finalResult = string.Empty;
            }

            // A single compressed partition is enough for "Compressed"; a count of zero, no row,
            // or an error gives "Not Compressed".
            if (result > 0)
            {
                finalResult = "Compressed";
            }
            else
            {
                finalResult = "Not Compressed";
            }
            return finalResult;
        }

        /// <summary>
        /// Length of the longest value in the given column
        /// </summary>
        public static int FormatSpace(DataRowCollection row, int col)
        {
            // Keeps the longest ToString length found in column col across all rows. An empty
            // collection returns 0, and DBNull prints as an empty string, so it counts as length
            // 0.
            int longest = 0;
            for (int j = 0; j < row.Count; j++)
            {
                string value = row[j][col].ToString();
                if (longest < value.Length)
                {
                    longest = value.Length;
                }
            }
            return longest;
        }

        /// <summary>
        /// Execute the specified query
        /// </summary>
        /// <param name="query"></param>
        /// <param name="connectionstring"></param>
        public static void QuerySQLBackend(string query, string connectionstring)
        {
            // Only an exact empty string is rejected; the text is sent to SQL Server as written,
            // with no parameters.
            if (query != "")
            {
                // result.log is opened in the current directory before the query runs, and its
                // earlier contents are replaced.
                System.IO.TextWriter sWriter = new System.IO.StreamWriter("result.log");
                try
                {
                    using (SqlConnection conn = new SqlConnection(connectionstring))
                    {
                        conn.Open();
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = conn;
                        cmd.CommandText = query;
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        DataSet tds = new DataSet();
                        da.Fill(tds);

                        // The query text heads the log, followed by a blank line and then each
                        // result set in turn.
                        sWriter.WriteLine(query);
                        sWriter.WriteLine("");

                        for (int i = 0; i < tds.Tables.Count; i++)
                        {
                            for (int j = 0; j < tds.Tables[i].Rows.Count; j++)
                            {
                                // Captions are written only before the first row, so a result set
                                // with no rows prints no header.
                                if (j == 0)
                                {
                                    for (int k = 0; k < tds.Tables[i].Columns.Count; k++)
                                    {
                                        string name = tds.Tables[i].Columns[k].Caption;
                                        // A column is as wide as its longest value plus three when
                                        // that is at least the caption length; otherwise the
                                        // caption sets the width and a leading space is added.
                                        // With caption Name and values ab and abcdef, width is 6
                                        // and every cell fills 9 characters; with only ab, every
                                        // cell is a space plus 7 characters.
                                        int width = FormatSpace(tds.Tables[i].Rows, k);
                                        if (width >= name.Length)
                                        {
                                            sWriter.Write(name.PadRight(width + 3));
                                        }
                                        else
                                        {
                                            sWriter.Write(" " + name.PadRight(name.Length + 3));
                                        }
                                    }
                                }
                                // Ends the header line on the first row and the previous data line
                                // on later rows.
                                sWriter.WriteLine("");

                                for (int k = 0; k < tds.Tables[i].Columns.Count; k++)
                                {
                                    string name = tds.Tables[i].Columns[k].Caption;
                                    string value = tds.Tables[i].Rows[j][k].ToString();
                                    // Uses the same width rule as the header, so each value lines
                                    // up under its caption.
                                    int width = FormatSpace(tds.Tables[i].Rows, k);
                                    if (width >= name.Length)
                                    {
                                        sWriter.Write(value.PadRight(width + 3));
                                    }
                                    else
                                    {
                                        sWriter.Write(" " + value.PadRight(name.Length + 3));
                                    }
                                }
                            }
                            // Two line breaks close the last row and separate consecutive result
                            // sets in the log.
                            sWriter.WriteLine("");
                            sWriter.WriteLine("");
                        }
                        Console.WriteLine("\nQuery output written in result.log file");
                    }
                }
                catch (Exception ex)
                {
                    // The error goes to both the console and the log, and the writer is closed so
                    // the partial log reaches the file.
                    Console.WriteLine(" Exception in query execution. Message : " + ex.Message);
                    sWriter.WriteLine("  Exception in query execution. Message : " + ex.Message);
                    sWriter.Close();
                }
                // Closes the log on the success path; after an exception it is closed a second
                // time, which StreamWriter accepts.
                sWriter.Close();
            }
            else
            {
                Console.WriteLine("Query is Empty");
            }
        }

        /// <summary>
        /// Connection string without the password, for messages
        /// </summary>
        private static string SafeConnectionString(string connectionstring)
        {
            try
            {
                // Parsing the string lets the password be removed by its key, whatever keyword
                // form it had in the text.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionstring);
                builder.Remove("Password");
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // A string the builder can't parse gives an empty string, so the message shows no
                // connection details at all.
                return string.Empty;
            }
        }
    }
}
