// Stand-in for Microsoft Graph v1.0 and its token endpoint, which can't be reached here. A small
// web program that answers the calls of AzureXS from a directory data file (directory.json beside
// it unless a path is given): client-credential tokens, the directory listings with $select,
// $filter and paging, photos, and the error bodies of Graph and of its token endpoint.
// Start: dotnet run --project stubs/GraphStandIn -- --urls http://127.0.0.1:5080 [data file]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace GraphStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        /// Builds the stand-in. Options such as --urls go to the web host; any other argument is
        /// the path of the data file.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            string dataPath = Path.Combine(AppContext.BaseDirectory, "directory.json");
            List<string> hostArgs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                {
                    dataPath = args[i];
                    continue;
                }
                hostArgs.Add(args[i]);
                if (!args[i].Contains('=') && i + 1 < args.Length)
                {
                    hostArgs.Add(args[++i]);
                }
            }

            DirectoryData data = new DirectoryData(JsonNode.Parse(File.ReadAllText(dataPath)).AsObject());
            WebApplication app = WebApplication.CreateBuilder(hostArgs.ToArray()).Build();
            app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
                data.Token(tenant, request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty));
            app.MapGet("/v1.0/{**path}", (string path, HttpRequest request) => data.Read(path, request));
            return app;
        }
    }

    /// <summary>
    /// The tenant of the data file, and the tokens issued for its clients.
    /// </summary>
    public class DirectoryData
    {
        // Lists held inside an object of the data: they are read through their own routes and
        // never shown as its properties.
        private static readonly string[] s_innerLists = { "extensionProperties", "members", "photo", "events" };

        private readonly JsonObject m_data;
        private readonly ConcurrentDictionary<string, (JsonObject client, DateTime expires)> m_tokens =
            new ConcurrentDictionary<string, (JsonObject client, DateTime expires)>();

        public DirectoryData(JsonObject data)
        {
            m_data = data;
        }

        public IResult Token(string tenant, IFormCollection form)
        {
            if (tenant != (string)m_data["tenant"])
            {
                return OAuthError(400, "invalid_request", $"Tenant '{tenant}' not found.");
            }
            if (form["grant_type"] != "client_credentials" || new[] { "client_id", "client_secret", "scope" }
                    .Any(f => string.IsNullOrEmpty(form[f])))
            {
                return OAuthError(400, "invalid_request",
                    "The request body must hold grant_type=client_credentials, client_id, client_secret and scope.");
            }

            JsonObject client = List(m_data, "clients").FirstOrDefault(c => (string)c["id"] == form["client_id"]);
            if (client == null || (string)client["secret"] != form["client_secret"])
            {
                return OAuthError(401, "invalid_client", "Invalid client secret provided, or the client is unknown.");
            }

            // The token is 32 random bytes in Base64, kept only in this program's memory, where
            // the real endpoint issues a signed JWT.
            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            int expiresIn = (int)client["expiresIn"];
            m_tokens[token] = (client, DateTime.UtcNow.AddSeconds(expiresIn));
            // The real endpoint also returns ext_expires_in; this body has only token_type,
            // expires_in and access_token.
            return Json(200, new JsonObject
            {
                ["token_type"] = "Bearer", ["expires_in"] = expiresIn, ["access_token"] = token
            });
        }

        public IResult Read(string path, HttpRequest request)
        {
            string header = request.Headers.Authorization;
            if (header == null || !header.StartsWith("Bearer ") ||
                !m_tokens.TryGetValue(header.Substring(7), out var issued) || issued.expires < DateTime.UtcNow)
            {
                return GraphError(401, "InvalidAuthenticationToken", "Access token is empty, invalid or expired.");
            }

            string[] segments = path.Split('/');
            // Rights are checked only against the first path segment and the client's granted list
            // in the data file, where Graph checks the application permissions carried inside the
            // token.
            if (!issued.client["granted"].AsArray().Any(g => (string)g == segments[0]))
            {
                return GraphError(403, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            }

            // An id follows the name of each collection whose objects are read by id.
            JsonObject owner = null;
            string route = path;
            if (segments.Length > 1 && m_data[segments[0]] is JsonArray collection)
            {
                owner = collection.OfType<JsonObject>().FirstOrDefault(o => (string)o["id"] == segments[1]);
                if (owner == null)
                {
                    return GraphError(404, "Request_ResourceNotFound", $"Resource '{segments[1]}' does not exist.");
                }
                segments[1] = "{id}";
                route = string.Join("/", segments);
            }

            // kind: every object of the kind that the route lists, against which $select is checked.
            List<JsonObject> items, kind;
            switch (route)
            {
                case "applications":
                case "schemaExtensions":
                case "groups":
                case "users":
                    items = kind = List(m_data, route);
                    break;
                case "directory/customSecurityAttributeDefinitions":
                    items = kind = List(m_data, "customSecurityAttributeDefinitions");
                    break;
                case "places/microsoft.graph.room":
                    items = kind = List(m_data, "rooms");
                    break;
                case "applications/{id}/extensionProperties":
                case "users/{id}/calendar/events":
                    string inner = segments.Last();
                    items = List(owner, inner);
                    kind = List(m_data, segments[0]).SelectMany(o => List(o, inner)).ToList();
                    break;
                case "schemaExtensions/{id}":
                    // The extension is returned with all its properties and $select is not read,
                    // though Graph honours $select on a single object.
                    return Json(200, Project(owner, null));
                case "users/{id}/photo/$value":
                    return owner["photo"] == null
                        ? GraphError(404, "ImageNotFound", "The photo wasn't found.")
                        : Results.File(Convert.FromBase64String((string)owner["photo"]), "image/png");
                case "groups/{id}/members":
                    items = Members(owner, null);
                    kind = List(m_data, "users").Concat(List(m_data, "groups")).ToList();
                    break;
                case "groups/{id}/members/microsoft.graph.user":
                case "groups/{id}/members/microsoft.graph.group":
                    string kindName = segments.Last() == "microsoft.graph.user" ? "users" : "groups";
                    items = Members(owner, kindName);
                    kind = List(m_data, kindName);
                    break;
                default:
                    return GraphError(404, "Request_ResourceNotFound", $"Resource '{path}' does not exist.");
            }

            string[] select = request.Query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            string unknown = select.FirstOrDefault(p => !kind.Any(o => o.ContainsKey(p)));
            if (unknown != null)
            {
                return GraphError(400, "Request_BadRequest", $"Could not find a property named '{unknown}'.");
            }

            string filter = request.Query["$filter"].FirstOrDefault() ?? request.Query["filter"].FirstOrDefault();
            if (filter != null)
            {
                // Only clauses of the form name op 'value' with eq, ge, le, gt or lt, joined by "
                // and ", are parsed; ne, startswith and the other functions Graph accepts give a
                // 400 here.
                var clauses = filter.Split(" and ").Select(c => Regex.Match(c, @"^(\S+) (eq|ge|le|gt|lt) '(.*)'$")).ToList();
                if (clauses.Any(c => !c.Success))
                {
                    return GraphError(400, "Request_BadRequest", $"Invalid filter clause: '{filter}'.");
                }
                items = items.Where(o => clauses.All(c => Matches(o, c.Groups[1].Value, c.Groups[2].Value, c.Groups[3].Value))).ToList();
            }

            return Page(request, items.Select(o => Project(o, select.Length == 0 ? null : select)).ToList());
        }

        /// <summary>
        /// The members of a group that are of one kind ("users" or "groups"), or of both with their
        /// "@odata.type" first.
        /// </summary>
        private List<JsonObject> Members(JsonObject group, string kindName)
        {
            List<JsonObject> result = new List<JsonObject>();
            foreach (JsonNode memberId in group["members"]?.AsArray() ?? new JsonArray())
            {
                foreach (string kinds in new[] { "users", "groups" }.Where(k => kindName == null || k == kindName))
                {
                    JsonObject member = List(m_data, kinds).FirstOrDefault(o => (string)o["id"] == (string)memberId);
                    if (member != null)
                    {
                        JsonObject typed = kindName == null
                            ? new JsonObject { ["@odata.type"] = kinds == "users" ? "#microsoft.graph.user" : "#microsoft.graph.group" }
                            : new JsonObject();
                        foreach (var property in member)
                        {
                            typed[property.Key] = property.Value?.DeepClone();
                        }
                        result.Add(typed);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Compares the value at a path such as "end/dateTime" with a filter's value: as points in
        /// time when both read as one, else as text without regard to case.
        /// </summary>
        private static bool Matches(JsonObject item, string path, string op, string value)
        {
            JsonNode node = item;
            foreach (string name in path.Split('/'))
            {
                node = node?[name];
            }
            string actual = node?.ToString();
            if (actual == null)
            {
                return false;
            }

            const DateTimeStyles utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            int order = DateTime.TryParse(actual, CultureInfo.InvariantCulture, utc, out DateTime actualTime) &&
                        DateTime.TryParse(value, CultureInfo.InvariantCulture, utc, out DateTime valueTime)
                ? actualTime.CompareTo(valueTime)
                : string.Compare(actual, value, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "eq": return order == 0;
                case "ge": return order >= 0;
                case "le": return order <= 0;
                case "gt": return order > 0;
                default: return order < 0;
            }
        }

        /// <summary>
        /// A copy of an object with the properties asked for, in the order asked ("@odata.type"
        /// always first), or with all but its inner lists.
        /// </summary>
        private static JsonObject Project(JsonObject item, string[] select)
        {
            JsonObject result = new JsonObject();
            foreach (var property in item)
            {
                if (property.Key == "@odata.type" || (select == null && !s_innerLists.Contains(property.Key)))
                {
                    result[property.Key] = property.Value?.DeepClone();
                }
            }
            foreach (string name in select ?? Array.Empty<string>())
            {
                if (item.ContainsKey(name))
                {
                    result[name] = item[name]?.DeepClone();
                }
            }
            return result;
        }

        /// <summary>
        /// One page of a listing, from the offset in $skiptoken. Each page but the last links to
        /// the next one with the same query.
        /// </summary>
        private IResult Page(HttpRequest request, List<JsonObject> items)
        {
            int pageSize = (int)m_data["pageSize"];
            // $skiptoken is read as a plain offset, where Graph's skip tokens are opaque, and $top
            // is never read, so each page but the last holds pageSize items from the data file.
            int skip = int.TryParse(request.Query["$skiptoken"], out int s) ? s : 0;
            JsonObject page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(pageSize).ToArray<JsonNode>()) };
            if (skip + pageSize < items.Count)
            {
                var query = request.Query.Where(q => q.Key != "$skiptoken")
                    .Append(new KeyValuePair<string, StringValues>("$skiptoken", (skip + pageSize).ToString()));
                page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{QueryString.Create(query)}";
            }
            return Json(200, page);
        }

        private static List<JsonObject> List(JsonObject owner, string name)
        {
            return owner[name]?.AsArray().OfType<JsonObject>().ToList() ?? new List<JsonObject>();
        }

        private static IResult GraphError(int status, string code, string message)
        {
            return Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
        }

        private static IResult OAuthError(int status, string error, string description)
        {
            return Json(status, new JsonObject { ["error"] = error, ["error_description"] = description });
        }

        private static IResult Json(int status, JsonObject body)
        {
            // Bodies carry no @odata.context, which Graph adds to its JSON responses.
            return Results.Content(body.ToJsonString(), "application/json", null, status);
        }
    }
}
