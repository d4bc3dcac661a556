/*
 * Checks the site manager and the account store both by direct calls and through Program.Main with
 * the console redirected. Created site objects live in the stub's static Store for the whole test
 * run, while each test gets a fresh WmiAccountManager, so every test picks its own site names and
 * a Guid-based account name to avoid clashes.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using Xunit;

namespace WebHostTools
{
    // One class, so that the tests share the in-memory WMI stand-in and the console one at a time.
    public class WebHostToolsTests
    {
        private readonly WmiAccountManager sites = new WmiAccountManager();

        private string[] Names(string query)
        {
            return sites.Query(query).Cast<ManagementObject>().Select(found => found["Name"].ToString()).ToArray();
        }

        [Fact]
        public void StartAnswersEachLineAndGoesOn()
        {
            // Guid format "N" gives 32 hex digits without hyphens, so the name holds no space and
            // stays one word on the command line.
            string account = "start" + Guid.NewGuid().ToString("N");
            // Traced through Main: "Nonsense" matches no method, so Run returns false; the second
            // "Create startsite" finds the site already made; "notanumber" fails conversion to the
            // port type and the catch prints False.
            Console.SetIn(new StringReader(string.Join("\n",
                "IsAccountNameAvailable " + account,
                "CreateAccount " + account + " /srv/a 127.0.0.1 100 2 50 50",
                "IsAccountNameAvailable " + account,
                "Nonsense",
                "Create startsite 80 index.htm http://f/a.htm,http://f/b.htm footer.htm",
                "Create startsite",
                "Create other notanumber index.htm a footer.htm",
                "Query SELECT * FROM IIsWebServerSetting WHERE ServerComment = 'startsite'",
                "DeleteAccount " + account)));
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Program.Main();

            // WriteLine ends each answer with Environment.NewLine, so splitting on it gives one
            // entry per command; the output of DeleteAccount is not checked.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(new[] { "True", "False", "False", "False", "True", "False", "False" }, lines.Take(7).ToArray());
            // Site names come from the stub's static counter, which other tests also advance, so
            // only the prefix is fixed.
            Assert.StartsWith("W3SVC/", lines[7]);
        }

        [Fact]
        public void AccountNameIsTakenUntilDeleted()
        {
            HostAccountStore accounts = new HostAccountStore();
            string name = "acct" + Guid.NewGuid().ToString("N");
            Assert.True(accounts.IsAccountNameAvailable(name));
            // The name becomes taken only after CreateAccount and frees again after DeleteAccount;
            // a longer name that merely contains it stays free.
            accounts.CreateAccount(name, "/srv/" + name, "127.0.0.1", 100, 2, 50, 50);
            Assert.False(accounts.IsAccountNameAvailable(name));
            Assert.True(accounts.IsAccountNameAvailable("other" + name));
            accounts.DeleteAccount(name);
            Assert.True(accounts.IsAccountNameAvailable(name));
        }

        [Fact]
        public void SitesAreCreatedUpdatedAndRemoved()
        {
            Assert.True(sites.Create("shop"));
            Assert.True(sites.Create("blog", 80, "index.htm", new[] { "http://f/a.htm" }, "footer.htm"));
            ManagementObject blog = sites.Query("SELECT * FROM IIsWebServerSetting WHERE ServerComment = 'blog'").Cast<ManagementObject>().Single();
            // The test expects the port, passed as an int, to be stored as the text "80" in the
            // first binding object.
            Assert.Equal("80", ((ManagementBaseObject[])blog["ServerBindings"])[0]["Port"]);
            Assert.True(sites.Exists("blog"));
            // A second Create with a name already in use gives False.
            Assert.False(sites.Create("shop"));
            Assert.True(sites.Update("blog", 8080, "home.htm", new[] { "http://f/c.htm" }, "footer.htm"));
            // blog is the very object held in the stub's Store, so a change made in place shows
            // without querying again.
            Assert.Equal("8080", ((ManagementBaseObject[])blog["ServerBindings"])[0]["Port"]);
            Assert.Equal(new[] { blog["Name"] }, Names("SELECT * FROM IIsWebServerSetting WHERE DefaultDoc = 'home.htm'"));
            Assert.True(sites.Remove("shop"));
            Assert.False(sites.Exists("shop"));
            Assert.False(sites.Remove("shop"));

            // a quote and a backslash in a name are escaped, not taken as WQL
            Assert.True(sites.Create("o'neil\\x"));
            Assert.True(sites.Exists("o'neil\\x"));
            // The query compares the stored comment exactly, so a prefix of the name finds
            // nothing.
            Assert.False(sites.Exists("o'neil"));
        }

        [Fact]
        public void VirtualDirectoriesAreAddedOnceUpdatedAndRemoved()
        {
            // Adding a directory to a site that does not exist gives False.
            Assert.False(sites.AddMember("nosite", "images", "/srv/x"));
            Assert.True(sites.Create("dirsite"));
            Assert.True(sites.AddMember("dirsite", "images", "/srv/images"));
            Assert.True(sites.IsMember("dirsite", "images"));
            Assert.False(sites.AddMember("dirsite", "images", "/srv/x"));
            Assert.True(sites.UpdateMember("dirsite", "images", "/srv/img"));
            // The stub names a created object Container + "/" + Name, which is what this query
            // must return.
            Assert.Equal(new[] { "dirsite/images" }, Names("SELECT * FROM IIsWebVirtualDirSetting WHERE Path = '/srv/img'"));
            Assert.True(sites.RemoveMember("dirsite", "images"));
            Assert.False(sites.IsMember("dirsite", "images"));
        }

        [Fact]
        public void WebDirectoriesAndPoolsAreAddedUpdatedAndRemoved()
        {
            Assert.True(sites.Create("poolsite"));
            Assert.True(sites.AddMemberLabel("poolsite", "cgi", "513"));
            Assert.True(sites.UpdateMemberLabel("poolsite", "cgi", "1"));
            // The stub compares Convert.ToString of the stored value with the quoted text, so '1'
            // matches whether the flag is kept as text or as a number.
            Assert.Equal(new[] { "poolsite/cgi" }, Names("SELECT * FROM IIsWebDirectorySetting WHERE AccessFlags = '1'"));
            Assert.True(sites.RemoveMemberLabel("poolsite", "cgi"));
            // Removing the same directory twice gives False the second time, as it does for the
            // pool below.
            Assert.False(sites.RemoveMemberLabel("poolsite", "cgi"));

            Assert.True(sites.AddMemberFlag("poolsite", "pool1", "2"));
            Assert.True(sites.UpdateMemberFlag("poolsite", "pool1", "3"));
            Assert.Equal(new[] { "poolsite/pool1" }, Names("SELECT * FROM IIsApplicationPoolSetting WHERE AppPoolIdentityType = '3'"));
            Assert.True(sites.RemoveMemberFlag("poolsite", "pool1"));
            Assert.False(sites.RemoveMemberFlag("poolsite", "pool1"));
        }
    }
}
