// Stand-in for the cloud hosts the portal talks to: Entra ID sign-in (OpenID metadata, signing
// keys, a token endpoint for seeded users), the managed-identity endpoint that gives the app its
// Graph token, the Microsoft Graph calls the portal makes (directory and mail on v1.0, Intune on
// beta, with the Win32 app content upload), a licence server that refuses every key, GitHub's
// tree, contents, code search and raw files for a winget-pkgs repository made of the sample
// manifests in winget-pkgs/, and the Bot Connector the Teams bot posts to. It is not any of those
// services: it keeps its data (seed.json, the manifests) in memory and answers only what the
// portal calls.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace CloudStandIn;

/// <summary>
/// Every route reads and changes the one State built from the seed and the repository folder, so
/// changes last only while the process runs and a restart begins again from the seed and a new
/// signing key; the /v1.0 and /beta routes answer only app tokens that State signed.
/// </summary>
public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var seedPath = builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var repoPath = builder.Configuration["WingetRepo"] ?? Path.Combine(AppContext.BaseDirectory, "winget-pkgs");
        var state = new State(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject(), repoPath);
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        MapSignIn(app, state);
        MapGraph(app.MapGroup("/v1.0"), state);
        MapIntune(app.MapGroup("/beta"), state);
        MapGitHub(app, state);
        MapUploads(app, state);
        MapBotConnector(app, state);
        // The licence server: this stand-in recognises no key and refuses every validation.
        app.MapPost("/licensing/validate", () => Results.Json(
            new { valid = false, message = "The license key is not recognised" }, statusCode: StatusCodes.Status403Forbidden));
        app.MapGet("/stand-in/mail", (string? to) =>
            state.Mails.Where(m => to == null || string.Equals((string?)m["to"], to, StringComparison.OrdinalIgnoreCase)));
        return app;
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static void MapSignIn(WebApplication app, State state)
    {
        app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant, HttpRequest request) => new
        {
            issuer = $"{BaseUrl(request)}/{tenant}/v2.0",
            authorization_endpoint = $"{BaseUrl(request)}/{tenant}/oauth2/v2.0/authorize",
            token_endpoint = $"{BaseUrl(request)}/{tenant}/oauth2/v2.0/token",
            jwks_uri = $"{BaseUrl(request)}/{tenant}/discovery/v2.0/keys",
            id_token_signing_alg_values_supported = new[] { "RS256" }
        });

        app.MapGet("/{tenant}/discovery/v2.0/keys", () =>
        {
            var key = JsonWebKeyConverter.ConvertFromRSASecurityKey(state.PublicKey);
            return new { keys = new[] { new { kty = "RSA", use = "sig", kid = key.Kid, n = key.N, e = key.E } } };
        });

        // A user's sign-in: the form names a seeded user by id, UPN or mail (username=...).
        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // Entra's password grant also needs a password, client_id and grant_type; here only
            // username is read, so naming any seeded user is enough to get a token for them.
            var user = state.FindUser(form["username"].ToString());
            if (user == null)
            {
                return Results.BadRequest(new { error = "invalid_grant", error_description = "Unknown user" });
            }

            var claims = new Dictionary<string, object>
            {
                ["oid"] = (string)user["id"]!,
                ["sub"] = (string)user["id"]!,
                ["tid"] = state.TenantId,
                ["name"] = (string?)user["displayName"] ?? "",
                ["preferred_username"] = (string?)user["userPrincipalName"] ?? "",
                ["email"] = (string?)user["mail"] ?? "",
                ["roles"] = user["roles"]?.AsArray().Select(r => (string)r!).ToArray() ?? Array.Empty<string>(),
                ["ver"] = "2.0"
            };
            var token = state.Issue($"{BaseUrl(request)}/{tenant}/v2.0", state.ClientId, claims);
            return Results.Ok(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        // The app's own token, as the App Service managed-identity endpoint hands it out.
        app.MapGet("/msi/token", (HttpRequest request, string resource) =>
        {
            if (request.Headers["X-IDENTITY-HEADER"] != state.IdentityHeader)
            {
                return Results.StatusCode(401);
            }

            var expiresOn = DateTimeOffset.UtcNow.AddHours(1);
            var token = state.Issue($"{BaseUrl(request)}/{state.TenantId}/v2.0", resource,
                new Dictionary<string, object> { ["tid"] = state.TenantId, ["idtyp"] = "app" });
            return Results.Ok(new
            {
                access_token = token,
                expires_on = expiresOn.ToUnixTimeSeconds().ToString(),
                resource,
                token_type = "Bearer"
            });
        });
    }

    private static void MapGraph(RouteGroupBuilder graph, State state)
    {
        graph.AddEndpointFilter(async (context, next) =>
            await state.IsAppTokenAsync(context.HttpContext.Request) ? await next(context) : Results.StatusCode(401));

        graph.MapGet("/users", (HttpRequest request) =>
            Collection(Query(state.Users, request, "displayName", "mail").Select(User), request));

        graph.MapGet("/users/{id}", (string id) =>
            state.FindUser(id) is { } user ? Results.Ok(User(user)) : NotFound($"User '{id}' does not exist"));

        graph.MapGet("/users/{id}/manager", (string id) =>
            state.FindUser(id) is { } user && state.FindUser((string?)user["managerId"]) is { } manager
                ? Results.Ok(User(manager))
                : NotFound("Resource 'manager' does not exist"));

        graph.MapGet("/users/{id}/memberOf", (string id, HttpRequest request) =>
            state.FindUser(id) is { } user
                ? Page(state.Groups.Where(g => Members(g).Contains((string)user["id"]!)).Select(Group), request, 100)
                : NotFound($"User '{id}' does not exist"));

        // Graph returns a user's photo when one is set; here every user gets a 404.
        graph.MapGet("/users/{id}/photo/$value", () => NotFound("The photo wasn't found"));

        graph.MapPost("/users/{id}/sendMail", (string id, JsonObject body) =>
        {
            if (state.FindUser(id) is not { } sender)
            {
                return NotFound($"User '{id}' does not exist");
            }

            var message = body["message"]!;
            if (message["toRecipients"]!.AsArray().Any(r => !((string?)r!["emailAddress"]!["address"] ?? "").Contains('@')))
            {
                return Results.BadRequest(Error("ErrorInvalidRecipients", "At least one recipient isn't valid."));
            }
            foreach (var recipient in message["toRecipients"]!.AsArray())
            {
                state.Mails.Add(new JsonObject
                {
                    ["from"] = (string?)sender["mail"],
                    ["to"] = (string?)recipient!["emailAddress"]!["address"],
                    ["subject"] = (string?)message["subject"],
                    ["body"] = (string?)message["body"]?["content"],
                    ["sentAt"] = DateTime.UtcNow
                });
            }
            return Results.Accepted();
        });

        graph.MapGet("/groups", (HttpRequest request) =>
            Collection(Query(state.Groups, request, "displayName").Select(Group), request));

        graph.MapPost("/groups", (JsonObject body) =>
        {
            // Graph requires displayName, mailNickname, mailEnabled and securityEnabled to create
            // a group; here none is required, and missing flags give a security group that isn't
            // mail-enabled.
            var group = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["displayName"] = (string?)body["displayName"],
                ["description"] = (string?)body["description"],
                ["mailNickname"] = (string?)body["mailNickname"],
                ["securityEnabled"] = (bool?)body["securityEnabled"] ?? true,
                ["mailEnabled"] = (bool?)body["mailEnabled"] ?? false,
                ["members"] = new JsonArray()
            };
            state.Groups.Add(group);
            return Results.Created($"/v1.0/groups/{group["id"]}", Group(group));
        });

        // Graph moves a deleted group to deleted items, where it can be restored; here it is
        // removed for good.
        graph.MapDelete("/groups/{id}", (string id) =>
            state.Groups.RemoveAll(g => (string?)g["id"] == id) > 0 ? Results.NoContent() : NotFound($"Group '{id}' does not exist"));

        graph.MapGet("/groups/{id}/members", (string id) =>
            state.FindGroup(id) is { } group
                ? Collection(Members(group).Select(m => state.FindUser(m) is { } u ? User(u) : new JsonObject
                {
                    ["@odata.type"] = "#microsoft.graph.device",
                    ["id"] = m
                }))
                : NotFound($"Group '{id}' does not exist"));

        graph.MapPost("/groups/{id}/members/$ref", (string id, JsonObject body) =>
        {
            if (state.FindGroup(id) is not { } group)
            {
                return NotFound($"Group '{id}' does not exist");
            }

            var memberId = ((string)body["@odata.id"]!).TrimEnd('/').Split('/')[^1];
            if (Members(group).Contains(memberId))
            {
                return Results.BadRequest(Error("Request_BadRequest", "One or more added object references already exist"));
            }
            group["members"]!.AsArray().Add(memberId);
            return Results.NoContent();
        });

        graph.MapDelete("/groups/{id}/members/{memberId}/$ref", (string id, string memberId) =>
        {
            var members = state.FindGroup(id)?["members"]?.AsArray();
            var member = members?.FirstOrDefault(m => (string?)m == memberId);
            if (member == null)
            {
                return NotFound($"Member '{memberId}' of group '{id}' does not exist");
            }
            members!.Remove(member);
            return Results.NoContent();
        });
    }

    private static void MapIntune(RouteGroupBuilder beta, State state)
    {
        beta.AddEndpointFilter(async (context, next) =>
            await state.IsAppTokenAsync(context.HttpContext.Request) ? await next(context) : Results.StatusCode(401));

        beta.MapGet("/deviceAppManagement/mobileApps", () => Collection(state.MobileApps.Select(MobileApp)));

        beta.MapGet("/deviceAppManagement/mobileApps/{id}", (string id) =>
            state.FindApp(id) is { } app ? Results.Ok(MobileApp(app)) : NotFound($"Mobile app '{id}' does not exist"));

        beta.MapMethods("/deviceAppManagement/mobileApps/{id}", new[] { "PATCH" }, (string id, JsonObject patch) =>
        {
            if (state.FindApp(id) is not { } app)
            {
                return NotFound($"Mobile app '{id}' does not exist");
            }
            if ((string?)patch["@odata.type"] != (string?)app["@odata.type"])
            {
                return Results.BadRequest(Error("BadRequest", "The @odata.type of the update must be the app's type"));
            }
            foreach (var (name, value) in patch.Where(p => p.Key != "@odata.type").ToList())
            {
                app[name] = value?.DeepClone();
            }
            return Results.NoContent();
        });

        // Graph answers a deleted app with 204 No Content; here the answer is 200, as for the
        // assignment delete below.
        beta.MapDelete("/deviceAppManagement/mobileApps/{id}", (string id) =>
            state.MobileApps.RemoveAll(a => (string?)a["id"] == id) > 0 ? Results.Ok() : NotFound($"Mobile app '{id}' does not exist"));

        beta.MapGet("/deviceAppManagement/mobileApps/{id}/assignments", (string id) =>
            state.FindApp(id) is { } app
                ? Collection(Assignments(app).Select(a => a!.AsObject()))
                : NotFound($"Mobile app '{id}' does not exist"));

        beta.MapPost("/deviceAppManagement/mobileApps/{id}/assignments", (string id, JsonObject assignment) =>
        {
            if (state.FindApp(id) is not { } app)
            {
                return NotFound($"Mobile app '{id}' does not exist");
            }
            var target = assignment["target"];
            var groupId = (string?)target?["groupId"];
            if ((string?)target?["@odata.type"] == "#microsoft.graph.groupAssignmentTarget" && state.FindGroup(groupId ?? "") == null)
            {
                return Results.BadRequest(Error("BadRequest", $"Group '{groupId}' does not exist"));
            }
            var filterId = (string?)target?["deviceAndAppManagementAssignmentFilterId"];
            if (filterId != null && state.AssignmentFilters.All(f => (string?)f["id"] != filterId))
            {
                return Results.BadRequest(Error("BadRequest", $"Filter '{filterId}' does not exist"));
            }

            var created = assignment.DeepClone().AsObject();
            created["id"] = $"{id}_{Guid.NewGuid():N}";
            Assignments(app).Add(created);
            return Results.Created($"/beta/deviceAppManagement/mobileApps/{id}/assignments/{created["id"]}", created);
        });

        beta.MapDelete("/deviceAppManagement/mobileApps/{id}/assignments/{assignmentId}", (string id, string assignmentId) =>
        {
            var assignments = state.FindApp(id) is { } app ? Assignments(app) : null;
            var assignment = assignments?.FirstOrDefault(a => (string?)a!["id"] == assignmentId);
            if (assignment == null)
            {
                return NotFound($"Assignment '{assignmentId}' does not exist");
            }
            assignments!.Remove(assignment);
            return Results.Ok();
        });

        // Win32 app creation: the app, a content version, its file (uploaded in blocks to the
        // file's storage URI below), the commit, and the PATCH that makes the version current.
        beta.MapPost("/deviceAppManagement/mobileApps", (JsonObject app) =>
        {
            app["id"] = Guid.NewGuid().ToString();
            app["createdDateTime"] = DateTime.UtcNow;
            state.MobileApps.Add(app);
            return Results.Created($"/beta/deviceAppManagement/mobileApps/{app["id"]}", MobileApp(app));
        });

        const string versions = "/deviceAppManagement/mobileApps/{id}/microsoft.graph.win32LobApp/contentVersions";
        beta.MapPost(versions, (string id) =>
        {
            if (state.FindApp(id) is not { } app)
            {
                return NotFound($"Mobile app '{id}' does not exist");
            }
            var list = (app["contentVersions"] ??= new JsonArray()).AsArray();
            var version = new JsonObject { ["id"] = (list.Count + 1).ToString(), ["files"] = new JsonArray() };
            list.Add(version);
            return Results.Created("", new JsonObject { ["id"] = (string?)version["id"] });
        });

        beta.MapPost(versions + "/{versionId}/files", (string id, string versionId, JsonObject file, HttpRequest request) =>
        {
            if (ContentVersion(state, id, versionId) is not { } version)
            {
                return NotFound("Content version does not exist");
            }
            // Intune first reports azureStorageUriRequestPending and fills in the storage URI
            // later, so callers poll; here the URI and success state are set at once, and
            // renewUpload below also succeeds at once with the same URI.
            file["id"] = Guid.NewGuid().ToString();
            file["uploadState"] = "azureStorageUriRequestSuccess";
            file["azureStorageUri"] = $"{BaseUrl(request)}/stand-in/blob/{file["id"]}?sv=stand-in";
            version["files"]!.AsArray().Add(file);
            return Results.Created("", file.DeepClone());
        });

        beta.MapGet(versions + "/{versionId}/files/{fileId}", (string id, string versionId, string fileId) =>
            ContentFile(state, id, versionId, fileId) is { } file ? Results.Ok(file.DeepClone()) : NotFound("Content file does not exist"));

        beta.MapPost(versions + "/{versionId}/files/{fileId}/renewUpload", (string id, string versionId, string fileId) =>
        {
            if (ContentFile(state, id, versionId, fileId) is not { } file)
            {
                return NotFound("Content file does not exist");
            }
            file["uploadState"] = "azureStorageUriRenewalSuccess";
            return Results.NoContent();
        });

        // The commit succeeds when the uploaded blob has the encrypted size and encryption info is given.
        beta.MapPost(versions + "/{versionId}/files/{fileId}/commit", (string id, string versionId, string fileId, JsonObject body) =>
        {
            if (ContentFile(state, id, versionId, fileId) is not { } file)
            {
                return NotFound("Content file does not exist");
            }
            // Intune moves a file to commitFilePending and decides later; here the outcome is set
            // at once: with sizeEncrypted 1000, a committed blob of 1000 bytes and any non-empty
            // encryptionKey give commitFileSuccess, anything else commitFileFailed, with no
            // decryption check.
            var uploaded = state.Blobs.TryGetValue(fileId, out var blob) ? blob.Committed?.Length : null;
            var complete = uploaded == (long?)file["sizeEncrypted"] && !string.IsNullOrEmpty((string?)body["fileEncryptionInfo"]?["encryptionKey"]);
            file["uploadState"] = complete ? "commitFileSuccess" : "commitFileFailed";
            file["isCommitted"] = complete;
            return Results.Ok();
        });

        beta.MapGet("/deviceAppManagement/mobileApps/{id}/deviceStatuses", (string id) =>
            Collection(state.DeviceStatuses.Where(s => (string?)s["appId"] == id)));

        beta.MapGet("/deviceManagement/assignmentFilters", () => Collection(state.AssignmentFilters));

        beta.MapGet("/deviceManagement/managedDevices", (HttpRequest request) => Collection(state.ManagedDevices, request));

        beta.MapGet("/users/{id}/managedDevices", (string id) =>
            state.FindUser(id) is { } user
                ? Collection(state.ManagedDevices.Where(d => (string?)d["userId"] == (string?)user["id"]))
                : NotFound($"User '{id}' does not exist"));
    }

    private static void MapGitHub(WebApplication app, State state)
    {
        // GitHub serves the tree of the given sha and lists only its top level unless recursive is
        // asked for; here owner, repo and sha are ignored and every repository file is listed
        // flat.
        app.MapGet("/github-api/repos/{owner}/{repo}/git/trees/{sha}", () => new
        {
            sha = "stand-in",
            truncated = false,
            tree = state.RepoFiles.Keys.OrderBy(p => p, StringComparer.Ordinal).Select(p => new { path = p, type = "blob" })
        });

        app.MapGet("/github-api/repos/{owner}/{repo}/contents/{**path}", (string path) =>
        {
            // Only directory listings are served: for a file path the prefix path/ matches nothing
            // and the answer is 404, where GitHub returns the file's contents.
            var prefix = path.TrimEnd('/') + "/";
            var entries = state.RepoFiles.Keys.Where(p => p.StartsWith(prefix, StringComparison.Ordinal))
                .Select(p => p[prefix.Length..].Split('/'))
                .GroupBy(rest => rest[0])
                .Select(g => new { name = g.Key, path = prefix + g.Key, type = g.First().Length > 1 ? "dir" : "file" })
                .ToList();
            return entries.Count > 0 ? Results.Ok(entries) : Results.NotFound(new { message = "Not Found" });
        });

        app.MapGet("/github-api/search/code", (string q) =>
        {
            // Only the first space-separated word is used, as a case-insensitive substring of
            // paths; GitHub's qualifiers and content matching are ignored, and no total_count is
            // returned.
            var term = q.Split(' ')[0];
            return new { items = state.RepoFiles.Keys.Where(p => p.Contains(term, StringComparison.OrdinalIgnoreCase)).Select(p => new { path = p }) };
        });

        // Raw files; manifests name their sites as http://stand-in/..., which is this server.
        app.MapGet("/github-raw/{owner}/{repo}/{branch}/{**path}", (string path, HttpRequest request) =>
            state.RepoFiles.TryGetValue(path, out var text)
                ? Results.Text(text.Replace("http://stand-in", BaseUrl(request)), "text/plain")
                : Results.NotFound());

        // A try or a test changes the repository here, e.g. to publish a new version.
        app.MapPut("/stand-in/github/{**path}", async (string path, HttpRequest request) =>
        {
            state.RepoFiles[path] = await new StreamReader(request.Body).ReadToEndAsync();
            return Results.NoContent();
        });

        app.MapGet("/favicon.ico", () => Results.File(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="), "image/png"));
    }

    /// <summary>
    /// The storage side of a content file upload: blocks, then the block list that makes the blob.
    /// </summary>
    private static void MapUploads(WebApplication app, State state)
    {
        app.MapPut("/stand-in/blob/{fileId}", async (string fileId, string comp, string? blockid, HttpRequest request) =>
        {
            var blob = state.Blobs.GetOrAdd(fileId, _ => new UploadedBlob());
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            if (comp == "block" && blockid != null)
            {
                blob.Blocks[blockid] = body.ToArray();
                return Results.StatusCode(StatusCodes.Status201Created);
            }
            if (comp == "blocklist")
            {
                // Any child element of the block list counts as a block id; the Latest, Committed
                // and Uncommitted names that Azure Storage reads are not told apart, and the SAS
                // in the query is never checked.
                var ids = System.Xml.Linq.XDocument.Parse(System.Text.Encoding.UTF8.GetString(body.ToArray()))
                    .Root!.Elements().Select(e => e.Value).ToList();
                if (ids.Any(i => !blob.Blocks.ContainsKey(i)))
                {
                    return Results.BadRequest("InvalidBlockList");
                }
                blob.Committed = ids.SelectMany(i => blob.Blocks[i]).ToArray();
                return Results.StatusCode(StatusCodes.Status201Created);
            }
            return Results.BadRequest("Unsupported comp");
        });
    }

    private static JsonObject? ContentVersion(State state, string appId, string versionId) =>
        state.FindApp(appId)?["contentVersions"]?.AsArray().FirstOrDefault(v => (string?)v!["id"] == versionId)?.AsObject();

    private static JsonObject? ContentFile(State state, string appId, string versionId, string fileId) =>
        ContentVersion(state, appId, versionId)?["files"]!.AsArray().FirstOrDefault(f => (string?)f!["id"] == fileId)?.AsObject();

    /// <summary>
    /// The Bot Connector: conversations the bot creates and the activities it posts into them,
    /// which a try reads back at /stand-in/bot/activities.
    /// </summary>
    private static void MapBotConnector(WebApplication app, State state)
    {
        app.MapPost("/botconnector/v3/conversations", (JsonObject parameters) =>
        {
            var id = $"a:{Guid.NewGuid():N}";
            state.BotConversations[id] = parameters;
            return Results.Ok(new { id });
        });

        app.MapPost("/botconnector/v3/conversations/{conversationId}/activities", (string conversationId, JsonObject activity) =>
        {
            var id = Guid.NewGuid().ToString("N");
            state.BotActivities.Add(new JsonObject { ["conversationId"] = conversationId, ["id"] = id, ["activity"] = activity });
            return Results.Ok(new { id });
        });

        app.MapGet("/stand-in/bot/activities", () => state.BotActivities);
    }

    private static JsonArray Assignments(JsonObject app) => (app["assignments"] ??= new JsonArray()).AsArray();

    private static JsonObject MobileApp(JsonObject app)
    {
        var copy = app.DeepClone().AsObject();
        copy.Remove("assignments");
        copy.Remove("contentVersions");
        return copy;
    }

    /// <summary>
    /// Applies $filter (prop eq 'value'), $search ("prop:term", joined by OR) and $orderby=displayName.
    /// </summary>
    private static IEnumerable<JsonObject> Query(IEnumerable<JsonObject> items, HttpRequest request, params string[] searchable)
    {
        // Only one clause of the form prop eq 'value' is applied, case-insensitively; any other
        // $filter is ignored and every item passes, where Graph applies or rejects it, and $search
        // needs no ConsistencyLevel header here, unlike Graph.
        var filter = Regex.Match(request.Query["$filter"].ToString(), @"^(\w+) eq '(.*)'$");
        if (filter.Success)
        {
            var value = filter.Groups[2].Value.Replace("''", "'");
            items = items.Where(i => string.Equals((string?)i[filter.Groups[1].Value], value, StringComparison.OrdinalIgnoreCase));
        }

        var terms = Regex.Matches(request.Query["$search"].ToString(), "\"(\\w+):([^\"]*)\"")
            .Where(m => searchable.Contains(m.Groups[1].Value))
            .ToList();
        if (terms.Count > 0)
        {
            items = items.Where(i => terms.Any(t =>
                ((string?)i[t.Groups[1].Value])?.Contains(t.Groups[2].Value, StringComparison.OrdinalIgnoreCase) == true));
        }

        if (request.Query["$orderby"].ToString() == "displayName")
        {
            items = items.OrderBy(i => (string?)i["displayName"]);
        }
        return items;
    }

    private static IEnumerable<string> Members(JsonObject group) => group["members"]!.AsArray().Select(m => (string)m!);

    /// <summary>
    /// A page of a collection: @odata.count is the whole count, value holds at most $top items.
    /// </summary>
    private static IResult Collection(IEnumerable<JsonObject> items, HttpRequest? request = null)
    {
        var all = items.ToList();
        var top = int.TryParse(request?.Query["$top"], out var t) ? t : all.Count;
        var value = new JsonArray(all.Take(top).Select(i => (JsonNode)i.DeepClone()).ToArray());
        return Results.Ok(new JsonObject { ["@odata.count"] = all.Count, ["value"] = value });
    }

    /// <summary>
    /// One page of a collection that Graph pages by itself: pageSize items from $skiptoken on,
    /// with @odata.nextLink to the next page while there is one.
    /// </summary>
    private static IResult Page(IEnumerable<JsonObject> items, HttpRequest request, int pageSize)
    {
        var all = items.ToList();
        var skip = int.TryParse(request.Query["$skiptoken"], out var s) ? s : 0;
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(pageSize).Select(i => (JsonNode)i.DeepClone()).ToArray()) };
        if (skip + pageSize < all.Count)
        {
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?$skiptoken={skip + pageSize}";
        }
        return Results.Ok(page);
    }

    private static JsonObject User(JsonObject user)
    {
        var copy = user.DeepClone().AsObject();
        copy.Remove("roles");
        copy.Remove("managerId");
        copy.Insert(0, "@odata.type", "#microsoft.graph.user");
        return copy;
    }

    private static JsonObject Group(JsonObject group)
    {
        var copy = group.DeepClone().AsObject();
        copy.Remove("members");
        copy.Insert(0, "@odata.type", "#microsoft.graph.group");
        return copy;
    }

    private static object Error(string code, string message) => new { error = new { code, message } };

    private static IResult NotFound(string message) => Results.NotFound(Error("Request_ResourceNotFound", message));
}

/// <summary>
/// The directory and everything the stand-in was sent, held in memory.
/// </summary>
public class State
{
    private readonly RSA _rsa = RSA.Create(2048);
    private readonly JsonWebTokenHandler _tokens = new();

    public State(JsonObject seed, string repoPath)
    {
        RepoFiles = Directory.GetFiles(repoPath, "*", SearchOption.AllDirectories).ToDictionary(
            f => Path.GetRelativePath(repoPath, f).Replace('\\', '/'), File.ReadAllText);
        TenantId = (string)seed["tenantId"]!;
        ClientId = (string)seed["clientId"]!;
        Users = seed["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
        Groups = seed["groups"]!.AsArray().Select(g => g!.AsObject()).ToList();
        MobileApps = List(seed, "mobileApps");
        AssignmentFilters = List(seed, "assignmentFilters");
        ManagedDevices = List(seed, "managedDevices");
        DeviceStatuses = List(seed, "deviceStatuses");
        PublicKey = new RsaSecurityKey(_rsa.ExportParameters(false)) { KeyId = "stand-in-key" };
    }

    public string TenantId { get; }
    public string ClientId { get; }
    /// <summary>
    /// A fixed value, where App Service generates one and hands it to the app in IDENTITY_HEADER.
    /// </summary>
    public string IdentityHeader { get; } = "stand-in-identity";
    public List<JsonObject> Users { get; }
    public List<JsonObject> Groups { get; }
    public List<JsonObject> Mails { get; } = new();
    public List<JsonObject> MobileApps { get; }
    public List<JsonObject> AssignmentFilters { get; }
    public List<JsonObject> ManagedDevices { get; }
    public List<JsonObject> DeviceStatuses { get; }
    public Dictionary<string, string> RepoFiles { get; }
    public System.Collections.Concurrent.ConcurrentDictionary<string, UploadedBlob> Blobs { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, JsonObject> BotConversations { get; } = new();
    public List<JsonObject> BotActivities { get; } = new();
    public RsaSecurityKey PublicKey { get; }

    public JsonObject? FindUser(string? idOrName) => idOrName == null ? null : Users.FirstOrDefault(u =>
        new[] { "id", "userPrincipalName", "mail" }.Any(p => string.Equals((string?)u[p], idOrName, StringComparison.OrdinalIgnoreCase)));

    public JsonObject? FindGroup(string id) => Groups.FirstOrDefault(g => (string?)g["id"] == id);

    public JsonObject? FindApp(string id) => MobileApps.FirstOrDefault(a => (string?)a["id"] == id);

    private static List<JsonObject> List(JsonObject seed, string name) =>
        seed[name]?.AsArray().Select(i => i!.AsObject()).ToList() ?? new List<JsonObject>();

    public string Issue(string issuer, string audience, IDictionary<string, object> claims) => _tokens.CreateToken(new SecurityTokenDescriptor
    {
        Issuer = issuer,
        Audience = audience,
        Claims = claims,
        Expires = DateTime.UtcNow.AddHours(1),
        SigningCredentials = new SigningCredentials(new RsaSecurityKey(_rsa) { KeyId = PublicKey.KeyId }, SecurityAlgorithms.RsaSha256)
    });

    /// <summary>
    /// Graph takes only app tokens this stand-in signed.
    /// </summary>
    public async Task<bool> IsAppTokenAsync(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return false;
        }

        // Issuer and audience go unchecked, so an msi token for any resource passes; Graph accepts
        // only tokens whose audience is Graph.
        var result = await _tokens.ValidateTokenAsync(header["Bearer ".Length..], new TokenValidationParameters
        {
            IssuerSigningKey = PublicKey,
            ValidateIssuer = false,
            ValidateAudience = false
        });
        return result.IsValid && result.Claims.TryGetValue("idtyp", out var type) && (string)type == "app";
    }
}

public class UploadedBlob
{
    public System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> Blocks { get; } = new();
    public byte[]? Committed { get; set; }
}
