// Stand-in for Azure AD's token endpoint and Microsoft Graph: serves what a directory file holds
// (tenants: id -> clientId and secret; groups: id, displayName, members as Graph users).
//   POST /{tenant}/oauth2/v2.0/token           client credentials -> a bearer token, else 401 invalid_client
//   GET  /v1.0/groups?$filter=displayName eq '...'
//   GET  /v1.0/groups/{id}/members
// Usage: GraphStandIn <directory.json> [url]; the url is http://127.0.0.1:5480 unless told.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class GraphStandIn
{
    public static void Main(string[] args)
    {
        Create(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5480").Run();
    }

    public static WebApplication Create(string directoryFile, string url)
    {
        JsonNode directory = JsonNode.Parse(File.ReadAllText(directoryFile));
        JsonArray groups = directory["groups"].AsArray();
        var tokens = new ConcurrentDictionary<string, string>();

        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        WebApplication app = builder.Build();

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            JsonNode client = directory["tenants"][tenant];
            if (client == null || (string)client["clientId"] != form["client_id"] || (string)client["secret"] != form["client_secret"])
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            // Issued tokens are kept for the life of the process and never expire. Azure AD access
            // tokens do expire. The grant_type and scope fields are not checked here.
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = tenant;
            return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
        });

        bool Authorized(HttpRequest request) =>
            tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

        app.MapGet("/v1.0/groups", (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            Match filter = Regex.Match(request.Query["$filter"].ToString(), "^displayName eq '(.*)'$");
            if (!filter.Success) return Results.BadRequest();
            string name = filter.Groups[1].Value.Replace("''", "'");
            var found = groups.Where(g => (string)g["displayName"] == name)
                .Select(g => new JsonObject { ["id"] = (string)g["id"], ["displayName"] = name });
            return Results.Json(new JsonObject { ["value"] = new JsonArray(found.ToArray<JsonNode>()) });
        });

        app.MapGet("/v1.0/groups/{id}/members", (string id, HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            JsonNode group = groups.FirstOrDefault(g => (string)g["id"] == id);
            if (group == null) return Results.NotFound();
            var members = group["members"].AsArray().Select(m =>
            {
                JsonObject member = m.DeepClone().AsObject();
                member["@odata.type"] = "#microsoft.graph.user";
                return member;
            });
            // All members come back in one response with no @odata.nextLink, whereas Graph pages a
            // long member list.
            return Results.Json(new JsonObject { ["value"] = new JsonArray(members.ToArray<JsonNode>()) });
        });

        return app;
    }
}
