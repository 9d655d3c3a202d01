/*
 * Runs AzureXS against GraphStandIn, which the StandIn fixture starts once for the class on a free
 * loopback port, and checks what each reader returns. The expected values come from directory.json
 * in the test program's base directory. Each test builds its own AzureXS aimed at that one address
 * for both sign-in and reads, and most tests sign in first through SignedIn. The expected ids,
 * names and counts all come from that data, so editing it means editing these tests. The clients
 * differ in rights and token lifetime: full, limited and short-lived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AzureADXS.Logic;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace AzureADXS.Tests
{
    /// <summary>
    /// The stand-in of Microsoft Graph, with its shipped data, on a free loopback port.
    /// </summary>
    public class StandIn : IAsyncLifetime
    {
        private WebApplication m_app;

        public string Address { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port; the --Logging option holds '=', so Create
            // passes it to the host alone, keeping request logs at Warning.
            m_app = GraphStandIn.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            await m_app.StartAsync();
            Address = m_app.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await m_app.DisposeAsync();
        }
    }

    public class AzureXSTests : IClassFixture<StandIn>
    {
        private const string Tenant = "contoso.onmicrosoft.com";
        private const string FullClient = "11111111-0000-0000-0000-000000000001";
        private const string LimitedClient = "11111111-0000-0000-0000-000000000002";
        private const string ShortLivedClient = "11111111-0000-0000-0000-000000000003";

        private readonly StandIn m_standIn;

        public AzureXSTests(StandIn standIn)
        {
            m_standIn = standIn;
        }

        private AzureXS NewAzureXS(string clientId = FullClient, string secret = "full-secret")
        {
            return new AzureXS(Tenant, clientId, secret) { LoginUrl = m_standIn.Address, GraphUrl = m_standIn.Address };
        }

        private AzureXS SignedIn(string clientId = FullClient, string secret = "full-secret")
        {
            AzureXS axs = NewAzureXS(clientId, secret);
            Assert.True(axs.IsValid());
            return axs;
        }

        [Fact]
        public void SignInRenewsTheTokenForReadersThatUseAccessToken()
        {
            SignedIn().ForceNewToken();

            // This client's token lives one second, less than the 60 seconds AzureXS keeps in hand.
            AzureXS axs = SignedIn(ShortLivedClient, "short-secret");
            // Sleeps past the one-second token. The test expects GetAllSchemaExtensions to fail
            // with the expired token, while GetAllUsers, which by the test's name renews it,
            // returns all five users.
            Thread.Sleep(1100);
            Assert.Throws<AzureException>(() => axs.GetAllSchemaExtensions());
            Assert.Equal(5, axs.GetAllUsers().Count);
        }

        [Fact]
        public void ApplicationsAreReadWholeAndByName()
        {
            AzureXS axs = SignedIn();
            Assert.Equal(new[] { "app-1", "app-2", "app-3", "app-4", "app-5" }, axs.GetAllApplications().Select(a => a.id));
            // Matches by display name and keeps every match, since three applications are named
            // Payroll; an unknown name gives an empty list, not an exception.
            Assert.Equal(new[] { "app-1", "app-3", "app-5" }, axs.GetApplication("Payroll").Select(a => a.id));
            Assert.Empty(axs.GetApplication("Unknown"));
            Assert.Equal(new[] { "Payroll", "HR Portal", "Payroll", "Timesheets", "Payroll" },
                axs.GetAllApplicationNamesAndId().Select(a => a.displayName));
            Assert.Equal(new[] { "extension_a01_costCenter", "extension_a01_employeeLevel", "extension_a01_region" },
                axs.GetApplicationExtensionProperties("app-1").Select(p => p.name));
        }

        [Fact]
        public void SchemaExtensionsAreReadWholeAndById()
        {
            AzureXS axs = SignedIn();
            Assert.Equal(new[] { "contoso_training", "contoso_budget", "contoso_project", "contoso_badge" },
                axs.GetAllSchemaExtensions().Select(e => e.id));
            var extension = axs.GetSchemaExtension("contoso_project");
            Assert.Equal(new[] { "Group", "User" }, extension.targetTypes);
            Assert.Equal("code", extension.properties.Single().name);
        }

        [Fact]
        public void SchemaExtensionTargetFilterTakesEachMatchOnceInLowerCase()
        {
            AzureXS axs = SignedIn();
            Assert.Equal(new[] { "contoso_training", "contoso_project", "contoso_badge" },
                axs.GetUserAssignableSchemaExtensions().Select(e => e.id));
            // Expects the argument taken as given against lower-cased target types: group finds
            // contoso_project, whose types are Group and User, but Group finds nothing.
            Assert.Equal(new[] { "contoso_budget", "contoso_project" }, axs.GetAllSchemaExtensions("group").Select(e => e.id));
            Assert.Empty(axs.GetAllSchemaExtensions("Group"));
        }

        [Fact]
        public void CustomSecurityAttributesAreReadWhole()
        {
            Assert.Equal(new[] { "Project", "CostCenter", "Certified" },
                SignedIn().GetAllCustomSecurityAttributes().Select(a => a.name));
        }

        [Fact]
        public async Task GroupsAndNestedGroupsAreReadWhole()
        {
            AzureXS axs = SignedIn();
            string[] groups = { "grp-sales", "grp-emea", "grp-apac", "grp-facilities" };
            Assert.Equal(groups, axs.GetAllGroups().Select(g => g.id));
            Assert.Equal(groups, (await axs.GetAllGroupsTask()).Select(g => g.id));
            // The nested ids of grp-sales are the three other groups, without grp-sales itself.
            Assert.Equal(groups.Skip(1), axs.GetNestedGroupMemberIDs("grp-sales"));
        }

        [Fact]
        public async Task GroupMembersAreTheGroupsOwnUsers()
        {
            AzureXS axs = SignedIn();
            Assert.Equal(new[] { "usr-1", "usr-2", "usr-3" }, axs.GetGroupUserMembers("grp-sales").Select(u => u.id));
            var members = await axs.GetGroupUserMembersTask(new List<string> { "grp-emea", "grp-facilities" });
            Assert.Equal(new[] { "Pradeep Gupta", "Isaiah Langer" }, members["grp-emea"].Select(u => u.displayName));
            // A group without user members still gets its key, with an empty list.
            Assert.Empty(members["grp-facilities"]);
        }

        [Fact]
        public async Task MemberPropertiesKeepUsersOnlyMergedUnderTheirBaseGroup()
        {
            var pairs = new List<string[]>
            {
                new[] { "grp-sales", "grp-sales" }, new[] { "grp-sales", "grp-emea" },
                new[] { "grp-sales", "grp-apac" }, new[] { "grp-facilities", "grp-facilities" }
            };
            var result = await SignedIn().GetGroupUserMemberPropertiesTask(pairs, new[] { "id", "businessPhones" });

            // Each pair is [base group, group to read]; grp-facilities has no users, so it leaves
            // no key.
            Assert.Equal(new[] { "grp-sales" }, result.Keys);
            List<KeyValuePair<string, object>> properties = result["grp-sales"];
            // Properties are flattened in pair order, so usr-1 appears twice: once from grp-sales
            // and again from grp-apac, after usr-4 and usr-5 from grp-emea.
            Assert.Equal(new[] { "usr-1", "usr-2", "usr-3", "usr-4", "usr-5", "usr-1" },
                properties.Where(p => p.Key == "id").Select(p => p.Value.ToString()));
            // Phone arrays are joined with ';', and a user without phones gives an empty string.
            Assert.Equal(new object[] { "+1 425 555 0101;+1 425 555 0102", "+1 425 555 0103", "" },
                properties.Where(p => p.Key == "businessPhones").Take(3).Select(p => p.Value));
        }

        [Fact]
        public void UsersAreReadWhole()
        {
            Assert.Equal(new[] { "adele@contoso.com", "lee@contoso.com", "megan@contoso.com", "pradeep@contoso.com", "isaiah@contoso.com" },
                SignedIn().GetAllUsers().Select(u => u.userPrincipalName));
        }

        [Fact]
        public void UserPhotoIsItsBytesOrNull()
        {
            AzureXS axs = SignedIn();
            byte[] photo = axs.GetUserPhoto("usr-1", 15);
            // usr-1's photo is 69 bytes, and bytes 1 to 3 read PNG as in a PNG signature; usr-2
            // has none, so the 404 becomes null.
            Assert.Equal(69, photo.Length);
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(photo, 1, 3));
            Assert.Null(axs.GetUserPhoto("usr-2", 15));
        }

        [Fact]
        public void RoomsAreReadWhole()
        {
            Assert.Equal(new[] { "adams@contoso.com", "baker@contoso.com", "crystal@contoso.com" },
                SignedIn().GetAllRooms().Select(r => r.emailAddress));
        }

        [Fact]
        public void CalendarEventsAreReadWhole()
        {
            var events = SignedIn().GetAllCalendarEvents("usr-1");
            Assert.Equal(new[] { "Pipeline review", "Customer visit", "Quarter planning", "Team lunch" }, events.Select(e => e.subject));
            Assert.Equal("lee@contoso.com", events[1].organizer.emailAddress.address);
            Assert.Equal(new DateTime(2026, 3, 3, 15, 30, 0), events[1].end.dateTime);
        }

        [Theory]
        [InlineData(true, false, "Customer visit,Quarter planning,Team lunch")]
        [InlineData(false, true, "Pipeline review,Customer visit")]
        [InlineData(true, true, "Customer visit")]
        public void CalendarBoundsLimitTheEvents(bool minEnd, bool maxStart, string subjects)
        {
            // Against 14:00 UTC, minEnd drops Pipeline review, which ends before it, and maxStart
            // drops Quarter planning and Team lunch, which start after it; only Customer visit
            // survives both.
            DateTime bound = new DateTime(2026, 3, 3, 14, 0, 0, DateTimeKind.Utc);
            var events = SignedIn().GetAllCalendarEvents("usr-1", minEnd ? bound : null, maxStart ? bound : null);
            Assert.Equal(subjects, string.Join(",", events.Select(e => e.subject)));
        }

        [Fact]
        public void DebugLinesAreWrittenToAxsOnlyWithBit256()
        {
            var appender = new MemoryAppender();
            // The appender on AzureXS's repository may also hold lines from other tests, so only
            // the AXS debug line naming room Adams is counted.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(AzureXS).Assembly), appender);
            AzureXS axs = SignedIn();
            Func<int> roomLines = () => appender.GetEvents().Count(e => e.LoggerName == "AXS" && e.Level == Level.Debug &&
                                                                   e.RenderedMessage.Contains("Conf Room Adams EM: adams@contoso.com"));
            axs.GetAllRooms();
            // Without bit 256 no such line is written; with it, one listing writes exactly one.
            Assert.Equal(0, roomLines());
            axs.LogFlags = 256;
            axs.GetAllRooms();
            Assert.Equal(1, roomLines());
        }

        [Fact]
        public void WrongSecretFailsSignInWithTheTokenEndpointsError()
        {
            AzureXS axs = NewAzureXS(FullClient, "wrong");
            Assert.False(axs.IsValid());
            // LastError starts with the token endpoint's error code and a comma.
            Assert.StartsWith("invalid_client, ", axs.LastError);
            Assert.Throws<AzureException>(() => axs.ForceNewToken());
        }

        [Fact]
        public void RefusedReadThrowsUnlessNoRightsAreAllowed()
        {
            AzureXS axs = SignedIn(LimitedClient, "limited-secret");
            // The limited client is refused, and LastError takes Graph's error code.
            Assert.Throws<AzureException>(() => axs.GetApplicationExtensionProperties("app-1"));
            Assert.StartsWith("Authorization_RequestDenied, ", axs.LastError);
            Assert.Throws<AzureException>(() => axs.GetAllCustomSecurityAttributes());
            // With true, these readers return an empty list on refusal instead of throwing.
            Assert.Empty(axs.GetAllApplicationNamesAndId(true));
            Assert.Empty(axs.GetAllCustomSecurityAttributes(true));
        }

        [Fact]
        public async Task BadRequestFromTheDirectoryIsReadFromItsErrorBody()
        {
            AzureXS axs = SignedIn();
            await Assert.ThrowsAsync<AzureException>(() => axs.GetGroupUserMemberPropertiesTask(
                new List<string[]> { new[] { "grp-sales", "grp-sales" } }, new[] { "id", "shoeSize" }));
            // LastError is the code and message of the 400 body, joined by a comma and a space.
            Assert.Equal("Request_BadRequest, Could not find a property named 'shoeSize'.", axs.LastError);
        }

        [Fact]
        public void OtherStatusThrowsUnknownCauseAndKeepsLastError()
        {
            AzureXS axs = SignedIn();
            Assert.Equal("-Unknown-", axs.LastError);
            // An unknown group gives a 404; the test expects the message to contain unknown cause
            // and LastError to stay -Unknown-, unlike the 400 and 403 cases, whose bodies are
            // read.
            var e = Assert.Throws<AzureException>(() => axs.GetGroupUserMembers("grp-none"));
            Assert.Contains("unknown cause", e.Message);
            Assert.Equal("-Unknown-", axs.LastError);
        }
    }
}
