// Example: calls every reader of AzureXS once against a directory address, such as that of the
// stand-in in stubs/GraphStandIn, and prints what each returned.
// dotnet run --project example -- http://127.0.0.1:5080 [tenant clientId clientSecret] [--log]
using System;
using System.Collections.Generic;
using System.Linq;
using AzureADXS.AzureDAOs;
using AzureADXS.Logic;
using log4net;
using log4net.Config;

namespace AzureADXS.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs the readers so that each one's first result feeds the next calls: the first
        /// application, extension, group and user. An empty or failed listing therefore makes the
        /// later calls run with an empty string as the id.
        /// </summary>
        public static void Main(string[] args)
        {
            // Removes --log wherever it stands so the positional values keep their places; e.g.
            // "addr --log t c s" still gives tenant t.
            List<string> values = args.Where(a => a != "--log").ToList();
            string address = values.ElementAtOrDefault(0) ?? "http://127.0.0.1:5080";
            // LoginUrl and GraphUrl share one address because GraphStandIn answers both the token
            // route and the /v1.0 routes; the default tenant, client and secret are the full
            // client the tests also sign in with.
            AzureXS axs = new AzureXS(values.ElementAtOrDefault(1) ?? "contoso.onmicrosoft.com",
                values.ElementAtOrDefault(2) ?? "11111111-0000-0000-0000-000000000001",
                values.ElementAtOrDefault(3) ?? "full-secret")
            {
                LoginUrl = address,
                GraphUrl = address
            };
            if (args.Contains("--log"))
            {
                // Bit 256 makes AzureXS write debug lines to its AXS logger, as the tests check;
                // BasicConfigurator with no appender sends that repository's output to the
                // console.
                axs.LogFlags = 256;
                BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            }

            // A failed sign-in leaves its cause in LastError, and no reader is tried.
            if (!axs.IsValid())
            {
                Console.WriteLine("IsValid: false, " + axs.LastError);
                return;
            }
            Console.WriteLine("IsValid: true");
            // ForceNewToken returns nothing, so the lambda returns a fixed text to fit Show's
            // reader.
            Show(axs, "ForceNewToken", () => { axs.ForceNewToken(); return "new token"; }, s => s);

            List<AzureApplication> apps = Show(axs, "GetAllApplications", () => axs.GetAllApplications(), Names);
            // If the listing failed (null) or was empty, the name and id become empty strings and
            // the next calls still run with them.
            string appName = apps?.FirstOrDefault()?.displayName ?? "";
            string appId = apps?.FirstOrDefault()?.id ?? "";
            Show(axs, $"GetApplication({appName})", () => axs.GetApplication(appName), l => Names(l.Select(a => a.id)));
            Show(axs, "GetAllApplicationNamesAndId(true)", () => axs.GetAllApplicationNamesAndId(true),
                l => Names(l.Select(a => a.id + " " + a.displayName)));
            Show(axs, $"GetApplicationExtensionProperties({appId})", () => axs.GetApplicationExtensionProperties(appId),
                l => Names(l.Select(p => p.name + " " + p.dataType)));

            List<AzureSchemaExtension> extensions = Show(axs, "GetAllSchemaExtensions", () => axs.GetAllSchemaExtensions(),
                l => Names(l.Select(e => e.id)));
            Show(axs, "GetUserAssignableSchemaExtensions", () => axs.GetUserAssignableSchemaExtensions(),
                l => Names(l.Select(e => e.id)));
            string extensionId = extensions?.FirstOrDefault()?.id ?? "";
            Show(axs, $"GetSchemaExtension({extensionId})", () => axs.GetSchemaExtension(extensionId),
                e => e.description + ", " + string.Join("/", e.targetTypes) + ", " + Names(e.properties.Select(p => p.name)));
            Show(axs, "GetAllCustomSecurityAttributes(true)", () => axs.GetAllCustomSecurityAttributes(true),
                l => Names(l.Select(a => a.name + " " + a.type)));

            List<AzureGroup> groups = Show(axs, "GetAllGroups", () => axs.GetAllGroups(), Names);
            // .Result blocks on the task and wraps a failure in AggregateException, which Show's
            // filter catches through InnerException.
            Show(axs, "GetAllGroupsTask", () => axs.GetAllGroupsTask().Result, Names);
            string groupId = groups?.FirstOrDefault()?.id ?? "";
            List<string> nestedIds = Show(axs, $"GetNestedGroupMemberIDs({groupId})", () => axs.GetNestedGroupMemberIDs(groupId), Names);
            Show(axs, $"GetGroupUserMembers({groupId})", () => axs.GetGroupUserMembers(groupId), Names);
            List<string> groupIds = groups?.Select(g => g.id).ToList() ?? new List<string>();
            Show(axs, "GetGroupUserMembersTask(all groups)", () => axs.GetGroupUserMembersTask(groupIds).Result,
                d => Names(d.Select(kv => kv.Key + ": " + kv.Value.Count)));
            // Pairs the first group with itself and with each nested id: grp-sales with nested
            // grp-emea and grp-apac gives [grp-sales, grp-sales], [grp-sales, grp-emea],
            // [grp-sales, grp-apac], so all members gather under grp-sales.
            List<string[]> pairs = new List<string> { groupId }.Concat(nestedIds ?? new List<string>())
                .Select(id => new[] { groupId, id }).ToList();
            Show(axs, $"GetGroupUserMemberPropertiesTask({groupId} and nested)",
                () => axs.GetGroupUserMemberPropertiesTask(pairs, new[] { "id", "displayName", "businessPhones" }).Result,
                d => Names(d.Select(kv => kv.Key + ": " + Names(kv.Value.Select(p => p.Key + "=" + p.Value)))));

            List<AzureUser> users = Show(axs, "GetAllUsers", () => axs.GetAllUsers(), Names);
            string userId = users?.FirstOrDefault()?.id ?? "";
            // A null photo prints as no photo instead of failing on Length.
            Show(axs, $"GetUserPhoto({userId})", () => axs.GetUserPhoto(userId, 15),
                b => b == null ? "no photo" : b.Length + " bytes");
            Show(axs, "GetAllRooms", () => axs.GetAllRooms(), l => Names(l.Select(r => r.displayName + " " + r.emailAddress)));
            // The u format appends Z without converting the time, so the times shown are as read.
            Show(axs, $"GetAllCalendarEvents({userId})", () => axs.GetAllCalendarEvents(userId),
                l => Names(l.Select(e => $"{e.subject} {e.start.dateTime:u}-{e.end.dateTime:u} by {e.organizer.emailAddress}")));
        }

        private static string Names(IEnumerable<AzureApplication> items) => Names(items.Select(i => i.displayName));

        private static string Names(IEnumerable<AzureGroup> items) => Names(items.Select(i => i.displayName));

        private static string Names(IEnumerable<AzureUser> items) => Names(items.Select(i => i.displayName));

        /// <summary>
        /// E.g. [a, b] gives "2: a, b", and an empty sequence gives "0: ".
        /// </summary>
        private static string Names(IEnumerable<string> items) => $"{items.Count()}: {string.Join(", ", items)}";

        /// <summary>
        /// Prints what a reader returned, or LastError when it throws AzureException.
        /// </summary>
        private static T Show<T>(AzureXS axs, string call, Func<T> reader, Func<T, string> describe)
        {
            // Only AzureException is caught, either directly or as the inner exception of a task's
            // AggregateException; any other exception, including one thrown by describe, leaves
            // Main.
            try
            {
                T result = reader();
                Console.WriteLine($"{call}: {describe(result)}");
                return result;
            }
            catch (Exception e) when (e is AzureException || e.InnerException is AzureException)
            {
                Console.WriteLine($"{call}: {axs.LastError}");
                // default is null for the list, dictionary and array results, which is why the
                // callers use ?. and ??.
                return default;
            }
        }
    }
}
