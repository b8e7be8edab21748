/*
 * Runs the packaging pipeline end to end against the local storage emulator that
 * UseDevelopmentStorage points at. StorageFactory gives each factory its own queue name and an
 * agent key. The admin creates jobs through the API, and an agent client identified by its
 * X-Api-Key header drives them through status updates to completion. Intunewin builds a small
 * package archive in memory for the agent to upload and for the diagnose route to read. The tests
 * then read the published app back from the CloudStandInHost State, peek at the queue directly,
 * and send a freshly built MSI file to be inspected and published.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Azure.Storage.Queues;
using Microsoft.AspNetCore.Hosting;

namespace AppRequestPortal.Tests;

/// <summary>
/// The portal with its queue and blobs on Azurite (started by test.sh) and an agent key.
/// </summary>
public class StorageFactory : PortalFactory
{
    public const string AgentKey = "test-agent-key";
    /// <summary>
    /// A new GUID per factory keeps this run's queue apart from others on the same emulator; the N
    /// format gives only lowercase hex digits, which queue names allow.
    /// </summary>
    public string QueueName { get; } = $"jobs{Guid.NewGuid():N}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base settings are applied first, so the storage and agent settings below are added
        // on top of the database and sign-in settings.
        base.ConfigureWebHost(builder);
        builder.UseSetting("AzureStorage:ConnectionString", "UseDevelopmentStorage=true");
        builder.UseSetting("AzureStorage:QueueName", QueueName);
        builder.UseSetting("AzureStorage:BlobContainer", "packages");
        builder.UseSetting("PackagingAgent:ApiKey", AgentKey);
    }
}

public class PackagingTests : IClassFixture<StorageFactory>
{
    private readonly StorageFactory _factory;

    public PackagingTests(StorageFactory factory) => _factory = factory;

    /// <summary>
    /// Each call builds a new client, so the X-Api-Key header never piles up on a shared client;
    /// passing any key other than AgentKey gives the refused cases.
    /// </summary>
    private HttpClient Agent(string key = StorageFactory.AgentKey)
    {
        var agent = _factory.CreateClient();
        agent.DefaultRequestHeaders.Add("X-Api-Key", key);
        return agent;
    }

    /// <summary>
    /// Reads jobId from the JSON reply; the ! assumes the create call succeeded and returned an id.
    /// </summary>
    private async Task<string> CreateJob(HttpClient admin, string packageId = "Git.Git", string name = "Git") =>
        (await (await admin.PostAsJsonAsync("/api/packaging/jobs", new { wingetPackageId = packageId, packageName = name, packageVersion = "2.47.1", usePsadt = false }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString()!;

    /// <summary>
    /// A .intunewin as the packaging tool makes it: Detection.xml and the encrypted inner package.
    /// </summary>
    internal static byte[] Intunewin(string setupFile, int contentSize)
    {
        // The archive has two entries, Detection.xml and the content file. UnencryptedContentSize
        // is written as contentSize − 48, so 5000 content bytes declare 4952.
        using var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive is what writes its central directory, so ToArray has to come after this block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("IntuneWinPackage/Metadata/Detection.xml").Open()))
            {
                writer.Write($"""
                    <ApplicationInfo><Name>App</Name><UnencryptedContentSize>{contentSize - 48}</UnencryptedContentSize>
                    <FileName>IntunePackage.intunewin</FileName><SetupFile>{setupFile}</SetupFile>
                    <EncryptionInfo><EncryptionKey>a2V5</EncryptionKey><MacKey>bWFj</MacKey><InitializationVector>aXY=</InitializationVector>
                    <Mac>bWFjdg==</Mac><ProfileIdentifier>ProfileVersion1</ProfileIdentifier><FileDigest>ZGln</FileDigest>
                    <FileDigestAlgorithm>SHA256</FileDigestAlgorithm></EncryptionInfo></ApplicationInfo>
                    """);
            }
            // NoCompression stores the entry at exactly the number of bytes written to it.
            using var content = zip.CreateEntry("IntuneWinPackage/Contents/IntunePackage.intunewin", CompressionLevel.NoCompression).Open();
            // The byte values wrap at 256, so index 300 becomes byte 44; the content is filled
            // with a fixed pattern, not random data.
            content.Write(Enumerable.Range(0, contentSize).Select(i => (byte)i).ToArray());
        }
        return buffer.ToArray();
    }

    [Fact]
    public async Task AgentCompletesAQueuedJob_IntoAWin32AppWithCommittedContent()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        // The name contains the typographic apostrophe U+2019, which the detection script checked
        // below has to escape.
        var jobId = await CreateJob(admin, name: "Git\u2019s Bash");

        var queue = new QueueClient("UseDevelopmentStorage=true", _factory.QueueName);
        // Peeks at up to 32 messages, the queue service's per-call limit, without removing them.
        // Each message text is base64-encoded JSON, and Single fails if this job was queued zero
        // times or more than once.
        var message = (await queue.PeekMessagesAsync(32)).Value
            .Select(m => JsonDocument.Parse(Convert.FromBase64String(m.MessageText)).RootElement)
            .Single(m => m.GetProperty("JobId").GetString() == jobId);
        Assert.Equal("Git.Git", message.GetProperty("WingetPackageId").GetString());

        // A wrong key gets 403 on the job GET but 401 on the status PUT; the test pins both
        // answers.
        Assert.Equal(HttpStatusCode.Forbidden, (await Agent("wrong").GetAsync($"/api/packaging/jobs/{jobId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await Agent("wrong").PutAsJsonAsync($"/api/packaging/jobs/{jobId}/status", new { status = "Packaging" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Agent().GetAsync($"/api/packaging/jobs/{jobId}")).StatusCode);
        (await Agent().PutAsJsonAsync($"/api/packaging/jobs/{jobId}/status", new { status = "Packaging", statusMessage = "Building" })).EnsureSuccessStatusCode();

        // Sends 5000 bytes of content. Completion must leave an app on the CloudStandInHost server
        // whose content version "1" is committed.
        var package = new ByteArrayContent(Intunewin("Git-2.47.1-64-bit.exe", 5000));
        package.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var completed = await (await Agent().PostAsync($"/api/packaging/jobs/{jobId}/complete", package)).Content.ReadFromJsonAsync<JsonElement>();

        var appId = completed.GetProperty("intuneAppId").GetString()!;
        Assert.Equal("Completed", completed.GetProperty("job").GetProperty("status").GetString());
        var app = CloudStandInHost.State.FindApp(appId)!;
        // The app is a tree of JSON nodes, so values are cast to string or bool before they are
        // compared.
        Assert.Equal("1", (string?)app["committedContentVersion"]);
        Assert.True((bool)app["contentVersions"]![0]!["files"]![0]!["isCommitted"]!);
        // The install command quotes the SetupFile named in Detection.xml and adds silent
        // switches, so the setupFile passed to Intunewin ends up here.
        Assert.Equal("\"Git-2.47.1-64-bit.exe\" /S /silent", (string?)app["installCommandLine"]);
        // The typographic apostrophe closes a PowerShell string too, so it is doubled like ' is.
        var detection = Encoding.UTF8.GetString(Convert.FromBase64String((string)app["detectionRules"]![0]!["scriptContent"]!));
        Assert.Contains("-like '*Git\u2019\u2019s Bash*'", detection);
        // The published-app mail must go to the admin who created the job.
        Assert.Contains(CloudStandInHost.State.Mails, m => (string?)m["to"] == "alice@contoso.test" && ((string?)m["subject"])!.Contains("App Published"));
    }

    [Fact]
    public async Task Jobs_AreCancelledRetriedCleanedAndCleared()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        var user = await _factory.CreateClient().SignedIn("bob@contoso.test");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/packaging/jobs")).StatusCode);

        // Cancelling reports the job as Failed, and a retry puts the same job back to Pending.
        var cancelled = await CreateJob(admin, "VideoLAN.VLC", "VLC");
        Assert.Equal("Failed", (await (await admin.PostAsync($"/api/packaging/jobs/{cancelled}/cancel", null)).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("status").GetString());
        (await admin.PostAsync($"/api/packaging/jobs/{cancelled}/retry", null)).EnsureSuccessStatusCode();
        var retried = await admin.GetFromJsonAsync<JsonElement>("/api/packaging/jobs");
        Assert.Equal("Pending", retried.EnumerateArray().Single(j => j.GetProperty("jobId").GetString() == cancelled).GetProperty("status").GetString());

        (await admin.PostAsJsonAsync($"/api/packaging/jobs/{cancelled}/cancel-and-cleanup", new { reason = "not needed" })).EnsureSuccessStatusCode();
        (await admin.DeleteAsync($"/api/packaging/jobs/{cancelled}")).EnsureSuccessStatusCode();
        // After cancel-and-cleanup and the delete, the job must no longer be in the list.
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>("/api/packaging/jobs")).EnumerateArray(),
            j => j.GetProperty("jobId").GetString() == cancelled);
        (await admin.PostAsync("/api/packaging/jobs/cleanup", null)).EnsureSuccessStatusCode();

        var cleared = await (await admin.PostAsync("/api/packaging/queue/clear", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The test asks for at least one rather than an exact number, because jobs from the other
        // tests in this class can still be on the queue this class shares.
        Assert.True(cleared.GetProperty("clearedCount").GetInt32() >= 1);
        Assert.Empty((await new QueueClient("UseDevelopmentStorage=true", _factory.QueueName).PeekMessagesAsync()).Value);

        // The diagnose route accepts the agent key and must list both of the entries that
        // Intunewin writes.
        var diagnosis = await (await Agent().PostAsync("/api/packaging/diagnose", new ByteArrayContent(Intunewin("setup.exe", 100))))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, diagnosis.GetProperty("archiveEntries").GetArrayLength());
    }

    [Fact]
    public async Task UploadedMsi_IsInspected_AndPublishedAsAJob_WhileOtherFilesAreRefused()
    {
        var admin = await _factory.CreateClient().SignedIn("alice@contoso.test");
        var dir = Directory.CreateTempSubdirectory();
        // The text is a tab-separated table: two header rows, then a row naming the table and its
        // key column, then one row per property.
        await File.WriteAllTextAsync(Path.Combine(dir.FullName, "Property.idt"),
            "Property\tValue\ns72\tl0\nProperty\tProperty\nProductCode\t{11111111-2222-3333-4444-555555555555}\nProductName\tContoso Widget\nProductVersion\t2.5.1\nManufacturer\tContoso Ltd\n");
        var msi = Path.Combine(dir.FullName, "widget.msi");
        // Builds widget.msi from that table with the msibuild tool and waits for it to finish;
        // Process.Start looks the tool up on the path.
        System.Diagnostics.Process.Start("msibuild", new[] { msi, "-i", Path.Combine(dir.FullName, "Property.idt") })!.WaitForExit();

        var inspected = await (await admin.PostAsync("/api/admin/app-upload/inspect", Upload(await File.ReadAllBytesAsync(msi))))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("{11111111-2222-3333-4444-555555555555}", inspected.GetProperty("msi").GetProperty("productCode").GetString());
        Assert.Equal(("Contoso Widget", "2.5.1", "Contoso Ltd"), (inspected.GetProperty("msi").GetProperty("productName").GetString(),
            inspected.GetProperty("msi").GetProperty("productVersion").GetString(), inspected.GetProperty("msi").GetProperty("manufacturer").GetString()));

        var jobId = inspected.GetProperty("jobId").GetString();
        (await admin.PostAsJsonAsync("/api/admin/app-upload/publish", new
        {
            jobId, blobUrl = inspected.GetProperty("blobUrl").GetString(), displayName = "Contoso Widget", version = "2.5.1"
        })).EnsureSuccessStatusCode();
        var jobs = await admin.GetFromJsonAsync<JsonElement>("/api/packaging/jobs");
        Assert.Contains(jobs.EnumerateArray(), j => j.GetProperty("jobId").GetString() == jobId);

        // Plain text is refused with 400 even under the widget.msi file name, so the inspect route
        // judges the file by its content, not its name.
        var refused = await admin.PostAsync("/api/admin/app-upload/inspect", Upload(Encoding.UTF8.GetBytes("not an msi")));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    /// <summary>
    /// Sends the bytes as a multipart part named file, with the file name widget.msi, the form the
    /// inspect route reads.
    /// </summary>
    private static MultipartFormDataContent Upload(byte[] bytes)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return new MultipartFormDataContent { { file, "file", "widget.msi" } };
    }
}
