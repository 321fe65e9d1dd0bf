/*
 * Runs PrintServerService on a free port and talks to it over real HTTP. The first test sends
 * status requests and multipart print uploads, and the print callback records each logic id and
 * photo it receives. The second test connects from the machine's LAN address with iPad-style user
 * agents and waits for the connect and disconnect events. These events arrive through
 * TaskCompletionSources that are bounded by TestPhotos.Within. StopAsync runs in finally blocks,
 * so a failed assertion does not leave the listener open.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using lornenix.Services;
using Xunit;
using Xunit.Abstractions;

namespace lornenix.Tests;

public class PrintServerTests
{
    private readonly ITestOutputHelper _output;

    public PrintServerTests(ITestOutputHelper output) => _output = output;

    [Fact]
    public async Task StatusAndPrint_AnswerOverHttp()
    {
        var received = new List<(string LogicId, byte[] Data)>();
        int port = TestPhotos.FreePort();
        // The arguments are the port, a log that is thrown away, and the print handler that gets
        // the logic id and the uploaded bytes.
        var server = new PrintServerService(port, _ => { }, (id, data) => { received.Add((id, data)); return Task.CompletedTask; });
        await server.StartAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            Assert.Contains("\"status\":\"online\"", await http.GetStringAsync("/status"));
            // The root path gives the same online status as /status.
            Assert.Contains("\"status\":\"online\"", await http.GetStringAsync("/"));

            var photo = TestPhotos.Jpeg(40, 30);
            // The form has two parts: a logic_id text field and a file part named photo.
            using var form = new MultipartFormDataContent
            {
                { new StringContent("grid_6x8"), "logic_id" },
                { new ByteArrayContent(photo), "photo", "photo.jpg" }
            };
            var ok = await http.PostAsync("/print", form);
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            var (logicId, data) = Assert.Single(received);
            Assert.Equal("grid_6x8", logicId);
            // The handler gets the uploaded JPEG bytes without any change.
            Assert.Equal(photo, data);

            var notMultipart = await http.PostAsync("/print", new StringContent("{}"));
            Assert.Equal(HttpStatusCode.BadRequest, notMultipart.StatusCode);
            using var noFile = new MultipartFormDataContent { { new StringContent("strip_2x6"), "logic_id" } };
            // A multipart form with no photo part is rejected like a body that is not multipart.
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/print", noFile)).StatusCode);
            // Neither rejected request reached the handler, so the single upload from before is
            // still the only one.
            Assert.Single(received);
        }
        finally
        {
            await server.StopAsync();
        }
        Assert.False(server.IsRunning);
    }

    [Fact]
    public async Task IpadConnectsAndDisconnects_ThroughALanAddress()
    {
        // Takes the IPv4 address of the first interface that is up and is not loopback.
        var lanAddress = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        // When no such address exists, the test writes a note to the output and passes without
        // testing anything.
        if (lanAddress == null)
        {
            _output.WriteLine("This machine has no non-loopback IPv4 address: iPad connection not tested.");
            return;
        }

        int port = TestPhotos.FreePort();
        var server = new PrintServerService(port, _ => { }, (_, _) => Task.CompletedTask);
        // RunContinuationsAsynchronously keeps the test's awaits from running inline on the thread
        // where the server raises its events.
        var connected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var disconnected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores later events, so repeated connects do not throw.
        server.ClientConnected += m => connected.TrySetResult(m);
        server.ClientDisconnected += m => disconnected.TrySetResult(m);
        await server.StartAsync();
        try
        {
            var ipad = new HttpClient { BaseAddress = new Uri($"http://{lanAddress}:{port}") };
            // A user agent containing only the iPad platform token is enough for the server to
            // report an iPad.
            ipad.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(iPad; CPU OS 17_0 like Mac OS X)"));
            await ipad.GetStringAsync("/status");

            Assert.Equal($"iPad connected from {lanAddress}", await TestPhotos.Within(connected.Task));
            Assert.Equal(1, server.ConnectedClientCount);

            // Disposing the client closes its connection, and the server then reports the
            // disconnect and drops its client count to 0.
            ipad.Dispose();
            Assert.Equal($"iPad disconnected from {lanAddress}", await TestPhotos.Within(disconnected.Task));
            Assert.Equal(0, server.ConnectedClientCount);

            // iPadOS Safari asking for the desktop site
            connected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var desktopSafari = new HttpClient { BaseAddress = new Uri($"http://{lanAddress}:{port}") };
            // A Macintosh desktop Safari user agent, as iPadOS sends when asking for the desktop
            // site, must still be reported as an iPad connecting.
            desktopSafari.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.0 Safari/605.1.15");
            await desktopSafari.GetStringAsync("/");
            Assert.Equal($"iPad connected from {lanAddress}", await TestPhotos.Within(connected.Task));
        }
        finally
        {
            await server.StopAsync();
        }
    }
}
