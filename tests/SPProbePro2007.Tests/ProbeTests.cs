using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SPProbePro2007.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started on the port that the sample farm's connection strings name.
    /// </summary>
    public class SqlServerStandIn : IDisposable
    {
        private readonly Process server = ProbeTests.Start(ProbeTests.Built("stubs/SqlServer", "SqlServer.dll"), "14330");

        public SqlServerStandIn()
        {
            // ReadLine blocks until the first line arrives, so no test connects before the server
            // listens. If the server exits without writing anything, ReadLine returns null and the
            // fixture goes ahead anyway.
            server.StandardOutput.ReadLine();   // it says so once it listens
        }

        public void Dispose()
        {
            // Waiting after Kill means the process has ended before Dispose returns.
            server.Kill();
            server.WaitForExit();
        }
    }

    /// <summary>
    /// Runs the built spprobe2007 as a user does, on the sample farm (stubs/SharePoint/farm.xml).
    /// </summary>
    public class ProbeTests : IClassFixture<SqlServerStandIn>
    {
        /// <summary>
        /// AppContext.BaseDirectory is the test output folder, for example
        /// R/tests/SPProbePro2007.Tests/bin/Debug/net10.0/. Five steps up pass net10.0, Debug, bin,
        /// SPProbePro2007.Tests and tests, and reach the repository root R.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        private static readonly string Farm = Path.Combine(Root, "stubs/SharePoint/farm.xml");

        internal static string Built(string project, string assembly)
        {
            // The trailing separator is trimmed first so that GetDirectoryName drops the framework
            // folder. For .../bin/Debug/net10.0/ this gives "Debug", so the other projects must be
            // built in the same configuration as the tests.
            string configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
            return Path.Combine(Root, project, "bin", configuration, "net10.0", assembly);
        }

        internal static Process Start(string assembly, params string[] args)
        {
            // Each process gets its own new temporary working directory, so a result.log from one
            // run never shows up in another. Standard error is not redirected.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Directory.CreateTempSubdirectory().FullName };
            start.ArgumentList.Add(assembly);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // The Environment dictionary starts as a copy of this process's variables, so only the
            // child process sees the farm path.
            start.Environment["SPFARM"] = Farm;
            return Process.Start(start);
        }

        /// <summary>
        /// spprobe2007 with the arguments, the input on its standard input; its exit code and what it printed.
        /// </summary>
        private static (int ExitCode, string Output, string Directory) Run(string input, params string[] args)
        {
            using (Process probe = Start(Built("src/SPProbePro2007", "spprobe2007.dll"), args))
            {
                // Closing standard input lets the program see end of input after the given lines.
                // Tests that pass "" give it an input that is already at its end.
                probe.StandardInput.Write(input);
                probe.StandardInput.Close();
                // All output is read before waiting. Otherwise the child could block on a full
                // output pipe, WaitForExit would time out, and the test would fail.
                string output = probe.StandardOutput.ReadToEnd();
                // WaitForExit returns false after 60 seconds, so a program that hangs fails the
                // assertion instead of stalling the run.
                Assert.True(probe.WaitForExit(60000));
                // The working directory is returned so that the caller can open the result.log
                // written there.
                return (probe.ExitCode, output, probe.StartInfo.WorkingDirectory);
            }
        }

        private static string Probe(params string[] args)
        {
            (int exitCode, string output, _) = Run("", args);
            Assert.Equal(0, exitCode);
            return output;
        }

        /// <summary>
        /// Each line is printed, after the one before it.
        /// </summary>
        private static void AssertInOrder(string output, params string[] lines)
        {
            // at is the position just past the previous match. For example, with output "xaby" and
            // lines "a", "b": "a" is found at 1, so at becomes 2, and "b" is then found at 2. A
            // line given twice must therefore be printed twice, and lines match as substrings, not
            // as whole lines.
            int at = 0;
            foreach (string line in lines)
            {
                int found = output.IndexOf(line, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "Not printed after what came before: " + line + "\n" + output);
                at = found + line.Length;
            }
        }

        [Fact]
        public void NoArgumentsPrintsTheHelp()
        {
            AssertInOrder(Probe(), "spprobe2007 [-help] [-farm]", "-servapp   : Gets detailed information", "-farmadmins: Get the list", "Command Line : spprobe2007.exe");
        }

        [Fact]
        public void FarmReportsServersWebApplicationsContentDatabasesAndSites()
        {
            AssertInOrder(Probe("-farm"),
                "SharePoint Version and Patch Level : 12.0.0.6421",
                "Server <MOSS-APP01> Status : Online", "Central Administration service is running on server : MOSS-APP01",
                "Server <MOSS-WFE01> Status : Online",
                "Is Current user Administrator of server farm : False",
                "1.Web Application : SharePoint - portal80", "  Authentication Mode : Windows", "  Application Pool Username : CONTOSO\\svc_portal",
                " 1.Content DB Name : WSS_Content_Portal", "  Server\\Instance hosting content DB : 127.0.0.1,14330",
                "  SQL Version : Microsoft SQL Server 2008 (SP1) - 10.0.2531.0 (X64)  Mar 29 2009",
                "  Content DB size : 26.00 MB", "  Content DB Filegroup : PRIMARY",
                "  Content DB physical location: C:\\Program Files\\Microsoft SQL Server\\MSSQL10.MSSQLSERVER\\MSSQL\\DATA\\WSS_Content_Portal.mdf",
                "  Log File physical location: L:\\SQLLogs\\WSS_Content_Portal_log.LDF",
                "  Content DB Recovery Model : FULL", "  Content DB Status : ONLINE", "  Content DB User Access : MULTI_USER",
                "  Is SQL Instance Clustered : Not Clustered", "  Is Database Encrypted : Encrypted", "  Is Database Compressed : Compressed",
                "  Number of site collections in content DB : 1",
                "  1. Site Collection Url : http://portal.contoso.local", "     Owner : CONTOSO\\spadmin", "     Secondary Admin Name : CONTOSO\\jsmith",
                "     Lists Count : 2", "     There are 1 subsite(s) under site collection http://portal.contoso.local",
                "     1.Sub Site : http://portal.contoso.local/hr", "         Default master page : /hr/_catalogs/masterpage/default.master",
                "         Site Administrators : SharePoint Administrator, John Smith",
                "2.Web Application : SharePoint - mysite8080", "  Authentication Mode : Forms",
                " 1.Content DB Name : WSS_Content_MySite", "  Content DB size : 10.50 MB",
                "  Content DB physical location: D:\\SQLData\\WSS_Content_MySite.mdf", "  Log File physical location: D:\\SQLData\\WSS_Content_MySite_log.LDF",
                "  Content DB Recovery Model : SIMPLE", "  Content DB User Access : RESTRICTED_USER",
                "  Is Database Encrypted : Not Encrypted", "  Is Database Compressed : Not Compressed",
                "     Host Header  : True", "     Secondary Admin Name : Not Set", "     Write Locked : True", "     Read Only : True");
        }

        [Fact]
        public void WebappReportsOnlyThatWebApplicationAndWantsItsUrl()
        {
            string output = Probe("-webapp", "http://mysite.contoso.local:8080/");
            AssertInOrder(output, "Server <MOSS-WFE01> Status : Online", "1.Web Application : SharePoint - mysite8080", " 1.Content DB Name : WSS_Content_MySite");
            // Nothing from the portal web application may appear in the report for the mysite URL.
            Assert.DoesNotContain("portal", output);

            (int exitCode, string missing, _) = Run("", "-webapp");
            Assert.Equal(255, exitCode);
            Assert.Contains("Please provide the web application URL.", missing);
        }

        [Fact]
        public void GranularListitemsReportsListsFoldersFilesAndAttachments()
        {
            AssertInOrder(Probe("-granular", "-listitems"),
                "  1.List Title : Shared Documents", "Write Security : All users can modify all items", "Is List Versioned : True",
                "Effective Base Permissions for current User : FullMask", "List Items Count : 3",
                "           Folder Name : Shared Documents/Archive", "             1.Item Name : Budget2007.xlsx", "File Size : 3.25 Megabytes",
                "           1.Item Name : Proposal.docx", "File Type : .DOCX File", "File Size : 4 Kilobytes",
                "           2.Item Name : notes.txt", "File Size : 3 Bytes",
                "  2.List Title : Announcements", "Write Security : Users can modify only items that they create", "List Items Count : 2",
                "1.Item Name : Welcome to the portal", "Has Attachment : TRUE", "Attachment Path : Lists/Announcements/Attachments/1/agenda.pdf", "File Size : 1.5 Kilobytes",
                "2.Item Name : Office closed on Friday", "Has Attachment : FALSE",
                "1.Sub Site : http://portal.contoso.local/hr", "1.List Title : Tasks", "Write Security : Users cannot modify any list item", "List Items Count : 0");
        }

        [Fact]
        public void ServicesListsServicesSearchAndWithGranularTheSharedServicesProvider()
        {
            string output = Probe("-services");
            AssertInOrder(output, "Services running on server: MOSS-APP01", "Central Administration",
                "Services running on server: MOSS-WFE01", "Windows SharePoint Services Search",
                "SPServiceInstance 1 : Windows SharePoint Services Search  Status : Disabled",
                "SPServiceInstance 2 : Windows SharePoint Services Search  Status : Online",
                "Name of Help Search : Windows SharePoint Services Search");
            // Without -granular, the shared services provider line must not be printed. The call
            // below checks that -granular adds it after the help search name.
            Assert.DoesNotContain("Office SharePoint Server Search", output);
            Assert.DoesNotContain("Shared Service Provider", output);

            AssertInOrder(Probe("-services", "-granular"), "Name of Help Search", "Shared Service Provider Name : SharedServices1");
        }

        [Fact]
        public void ServappListsTheSharedServicesProviderAndItsWebApplications()
        {
            AssertInOrder(Probe("-servapp"), "Shared Service Provider Name : SharedServices1",
                "  1. Web Application Name - SharePoint - portal80", "  2. Web Application Name - SharePoint - mysite8080");
        }

        /// <summary>
        /// The second case differs from the farm administrator CONTOSO\spfarm only in letter case,
        /// so the check must ignore case. An account without a domain prefix gets exit code 255.
        /// </summary>
        [Theory]
        [InlineData("CONTOSO\\spadmin", 0, "The User Account CONTOSO\\spadmin is a Farm Administrator")]
        [InlineData("contoso\\SPFARM", 0, "The User Account contoso\\SPFARM is a Farm Administrator")]
        [InlineData("CONTOSO\\jsmith", 0, "The User Account CONTOSO\\jsmith is NOT a Farm Administrator")]
        [InlineData("jsmith", 255, "User name should be in the format \"Domain\\UserName\"")]
        public void UserTellsWhetherTheAccountIsAFarmAdministrator(string account, int exitCode, string message)
        {
            (int code, string output, _) = Run("", "-user", account);
            Assert.Equal(exitCode, code);
            Assert.Contains(message, output);
        }

        [Fact]
        public void FarmadminsListsTheFarmAdministrators()
        {
            AssertInOrder(Probe("-farmadmins"), "List of Farm Administrator Accounts", "1. CONTOSO\\spfarm", "2. CONTOSO\\spadmin");
        }

        [Fact]
        public void OutsideAFarmSPFarmLocalIsNull()
        {
            // This bypasses Start, so standard input, the working directory and the farm variable
            // are not set up. Removing SPFARM from the copied environment keeps a value set in the
            // test runner's own environment from reaching the program. The exit code is not
            // checked.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Built("src/SPProbePro2007", "spprobe2007.dll") + " -farm") { RedirectStandardOutput = true };
            start.Environment.Remove("SPFARM");
            using (Process probe = Process.Start(start))
            {
                Assert.Contains("SPFarm.Local returned null", probe.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void SqlWritesTheRowsOfTheQueryOnTheChosenDatabaseToResultLog()
        {
            (int exitCode, string output, string directory) = Run("2\nSELECT name, physical_name FROM sys.database_files\n", "-sql");
            Assert.Equal(0, exitCode);
            AssertInOrder(output, " 1.  WSS_Content_Portal", " 2.  WSS_Content_MySite", "Query output written in result.log file");
            string log = File.ReadAllText(Path.Combine(directory, "result.log"));
            // The trailing space after WSS_Content_MySite requires the name to be followed by a
            // space, so the match cannot fall inside the WSS_Content_MySite_log name or inside a
            // file path.
            AssertInOrder(log, "SELECT name, physical_name FROM sys.database_files", "name", "physical_name",
                "WSS_Content_MySite ", "D:\\SQLData\\WSS_Content_MySite.mdf", "WSS_Content_MySite_log", "D:\\SQLData\\WSS_Content_MySite_log.LDF");
            // Only the chosen database is queried, so no Portal row may reach the log.
            Assert.DoesNotContain("Portal", log);
        }

        [Theory]
        [InlineData("one\n", "Invalid Input enter integer choice. Re run the tool and select appropriate content DB.")]
        [InlineData("3\n", "Invalid Input. Re run the tool and select appropriate content DB in range.")]
        [InlineData("1\n\n", "Query is Empty")]
        [InlineData("1\nSELECT * FROM AllDocs\n", "Exception in query execution. Message : SQLite Error 1: 'no such table: AllDocs'.")]
        public void SqlSaysWhatIsWrongWithTheChoiceOrTheQuery(string input, string message)
        {
            Assert.Contains(message, Run(input, "-sql").Output);
        }
    }
}
