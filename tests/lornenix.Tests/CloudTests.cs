/*
 * Runs CloudPrintClient against an ElvitoWebStub site on a free loopback port. StartAsync starts
 * the site, writes cloud.json so the client's ServerUrl points at it, and builds the client with
 * an in-memory token store and a print callback that records the logic id and byte length.
 * PostAsync uploads a photo the way a guest would, and StateAsync and UntilState read job states
 * back from the same endpoint. Until polls client properties, since the client connects and prints
 * in the background. xUnit makes one instance per test, so each test gets its own site, folder and
 * client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ElvitoWeb;
using lornenix.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace lornenix.Tests;

/// <summary>CloudPrintClient against the Elvito Web stand-in on a free loopback port.</summary>
public class CloudTests : IAsyncLifetime
{
    /// <summary>
    /// The site is started with this account and the password "secret", so SignInAsync must use the
    /// same pair.
    /// </summary>
    private const string Account = "op@example.com";
    /// <summary>
    /// A GUID per instance keeps each test's cloud.json apart.
    /// </summary>
    private readonly string _stateFolder = Path.Combine(Path.GetTempPath(), "lornenix-cloud-" + Guid.NewGuid().ToString("N"));
    private readonly MemoryTokenStore _tokens = new();
    /// <summary>
    /// The default print callback fills this list, possibly on another thread, so it adds under a
    /// lock.
    /// </summary>
    private readonly List<(string LogicId, int Size)> _printed = new();
    private WebApplication? _site;
    private HttpClient _guest = null!;
    private CloudPrintClient? _client;

    /// <summary>
    /// Setup happens in StartAsync instead, because each test passes different options.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Both are null-checked because a test can fail before StartAsync has assigned them.
    /// </summary>
    public async Task DisposeAsync()
    {
        _client?.Dispose();
        if (_site != null) await _site.DisposeAsync();
    }

    [Fact]
    public async Task SignIn_RefusesAWrongPasswordThenConnectsLive()
    {
        // signIn: false leaves the client signed out, so enabling it alone still gives SignedOut.
        var client = await StartAsync(signIn: false);
        client.Enabled = true;
        Assert.Equal(CloudLink.SignedOut, client.Link);

        await client.SignInAsync(Account, "wrong");
        Assert.Equal("Wrong e-mail or password.", client.SignInError);
        Assert.False(client.IsSignedIn);

        await client.SignInAsync(Account, "secret");
        Assert.Null(client.SignInError);
        Assert.NotNull(_tokens.Token);
        await Until(() => client.Link == CloudLink.Online);
        Assert.Equal(("Wedding", Account), (client.EventName, client.Email));
        // Signing in persists the e-mail into cloud.json in the state folder.
        Assert.Contains($"\"Email\": \"{Account}\"", File.ReadAllText(Path.Combine(_stateFolder, "cloud.json")));
    }

    [Fact]
    public async Task JobsWaitingBeforeConnect_AreHeld_AndPrintHeldPrintsTheirCopies()
    {
        // connect: false signs in but leaves Enabled off, so the job posted next is already
        // waiting when the client first connects.
        var client = await StartAsync(connect: false);
        string held = await PostAsync("ID 4x4", copies: 2, bytes: 1000);
        client.Enabled = true;
        // A job found on first connect is held, not printed, which the empty _printed confirms.
        await Until(() => client.Link == CloudLink.Online && client.Held.Count == 1);
        Assert.Empty(_printed);

        client.PrintHeld();
        // Two copies call the print callback twice with the same 1000 bytes, but ReceivedCount
        // counts one job, and 1000 bytes rounds to 0.0 MB.
        await Until(() => client.Held.Count == 0 && _printed.Count == 2);
        Assert.All(_printed, p => Assert.Equal(("ID 4x4", 1000), p));
        Assert.Equal(("printed", null), await StateAsync(held));
        Assert.Equal((1, "0.0 MB of 500 MB"), (client.ReceivedCount, client.UsageText));
    }

    [Fact]
    public async Task JobSentWhileOnline_PrintsThroughTheQueue_AndReportsItsStatus()
    {
        // A real PrintQueueManager with no printer configured returns a failure message, which the
        // site records as the job's reason.
        var queue = new PrintQueueManager(_ => { }, new ImageCompositor(_ => { }), new PrintingService(_ => { }));
        var client = await StartAsync(print: (id, data) => queue.ProcessImageAsync(id, data)!);
        await Until(() => client.Link == CloudLink.Online);

        string job = await PostAsync("ID 6x4", copies: 3, photo: TestPhotos.Jpeg(400, 300));
        Assert.Equal(("failed", "No printer set for Standard (6x4)"), await UntilState(job, "failed"));
        Assert.Equal(1, client.ReceivedCount);
    }

    [Fact]
    public async Task PhotoOverTheLimits_IsRefusedOrWaits()
    {
        var client = await StartAsync();
        await Until(() => client.Link == CloudLink.Online);
        // With both limits at 1 MB, a 1,200,000-byte photo is refused outright. The first
        // 600,000-byte photo prints, and the second would bring the day to 1,200,000, so it waits
        // under LimitReached. Raising the daily limit to 2 MB releases it and returns the link to
        // Online.
        client.MaxPhotoMb = 1;
        client.DailyLimitMb = 1;

        string tooLarge = await PostAsync("ID 6x4", bytes: 1_200_000);
        Assert.Equal(("failed", "Photo is larger than 1 MB"), await UntilState(tooLarge, "failed"));

        string first = await PostAsync("ID 6x4", bytes: 600_000);
        await UntilState(first, "printed");
        string second = await PostAsync("ID 6x4", bytes: 600_000);
        await Until(() => client.Link == CloudLink.LimitReached);
        Assert.Equal(("waiting", null), await StateAsync(second));
        Assert.Contains("1 MB", client.StatusText);

        client.DailyLimitMb = 2;
        await UntilState(second, "printed");
        Assert.Equal(CloudLink.Online, client.Link);
        Assert.Equal(2, _printed.Count);
    }

    [Fact]
    public async Task DiscardHeld_DropsThePhotosOnTheSite()
    {
        var client = await StartAsync(connect: false);
        string held = await PostAsync("ID Grid", bytes: 500);
        client.Enabled = true;
        await Until(() => client.Held.Count == 1);

        client.DiscardHeld();
        Assert.Equal(("discarded", null), await UntilState(held, "discarded"));
        Assert.Empty(client.Held);
        Assert.Empty(_printed);
    }

    [Fact]
    public async Task WithoutTheLiveLine_ItFallsBackToSlowMode()
    {
        // --no-live makes the site refuse the live connection, so the client settles on slow
        // polling.
        var client = await StartAsync(noLive: true);
        await Until(() => client.Link == CloudLink.Slow);
        Assert.Contains("once a minute", client.StatusText);
    }

    [Fact]
    public async Task SignOut_ForgetsTheSession()
    {
        var client = await StartAsync(connect: false);
        await PostAsync("ID 6x8", bytes: 500);
        client.Enabled = true;
        await Until(() => client.Held.Count == 1);

        // SignOut resets the link, event name and held list, and deletes the stored token.
        client.SignOut();
        Assert.Equal((CloudLink.SignedOut, false, "", 0), (client.Link, client.IsSignedIn, client.EventName, client.Held.Count));
        Assert.Null(_tokens.Token);
    }

    private async Task<CloudPrintClient> StartAsync(bool signIn = true, bool connect = true, bool noLive = false,
        Func<string, byte[], Task<string>>? print = null)
    {
        int port = TestPhotos.FreePort();
        var args = new List<string> { "--urls", $"http://127.0.0.1:{port}", "--account", $"{Account}:secret", "--event", "Wedding" };
        if (noLive) args.Add("--no-live");
        _site = ElvitoWebStub.Build(args.ToArray());
        await _site.StartAsync();
        _guest = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        // cloud.json's ServerUrl is how a run points the client at this machine.
        Directory.CreateDirectory(_stateFolder);
        // Only ServerUrl is written; every other setting keeps the client's default.
        File.WriteAllText(Path.Combine(_stateFolder, "cloud.json"), $"{{\"ServerUrl\": \"http://127.0.0.1:{port}\"}}");
        _client = new CloudPrintClient(new CloudPrintOptions
        {
            StateFolder = _stateFolder,
            TokenStore = _tokens,
            Queues = () => new Dictionary<string, string> { ["ID 6x4"] = "Printer" },
            Print = print ?? ((id, data) => { lock (_printed) _printed.Add((id, data.Length)); return Task.FromResult<string>(null!); }),
            Version = "1.0"
        });
        if (signIn)
        {
            // Signed in while switched off, so nothing connects until it is switched on.
            await _client.SignInAsync(Account, "secret");
            _client.Enabled = connect;
        }
        return _client;
    }

    /// <summary>
    /// Posts file, logic_id and copies as multipart form data; with no photo the file is bytes
    /// zeros. It returns the job id from the JSON reply.
    /// </summary>
    private async Task<string> PostAsync(string logicId, int copies = 1, int bytes = 0, byte[]? photo = null)
    {
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(photo ?? new byte[bytes]), "file", "photo.jpg" },
            { new StringContent(logicId), "logic_id" },
            { new StringContent(copies.ToString()), "copies" }
        };
        var reply = await (await _guest.PostAsync("/api/event/photos", form)).Content.ReadFromJsonAsync<JsonElement>();
        return reply.GetProperty("id").GetString()!;
    }

    private async Task<(string State, string? Reason)> StateAsync(string id)
    {
        var jobs = await _guest.GetFromJsonAsync<JsonElement>("/api/event/photos");
        var job = jobs.EnumerateArray().Single(j => j.GetProperty("id").GetString() == id);
        // A JSON null reason comes back as a null string.
        return (job.GetProperty("state").GetString()!, job.GetProperty("reason").GetString());
    }

    private async Task<(string State, string? Reason)> UntilState(string id, string state)
    {
        // Polls every 50 ms for up to 10 s, then returns the last state instead of failing, so the
        // caller's assert shows what was reached.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(50))
        {
            var current = await StateAsync(id);
            if (current.State == state) return current;
        }
        return await StateAsync(id);
    }

    private static async Task Until(Func<bool> condition)
    {
        // The loop body is empty because the condition is checked in the header, and the assert
        // evaluates it once more after the deadline.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end && !condition(); await Task.Delay(50)) { }
        Assert.True(condition(), "Condition not met within 10s");
    }

    /// <summary>
    /// Keeps the token in a public field so tests can assert that sign-in saved it and sign-out
    /// deleted it.
    /// </summary>
    private sealed class MemoryTokenStore : ICloudTokenStore
    {
        public string? Token;
        public string? Load() => Token;
        public void Save(string token) => Token = token;
        public void Delete() => Token = null;
    }
}
