// Stand-in for the Elvito Web site, which can't be had here. It keeps one account, the event name
// and the jobs in memory and serves the printer side that CloudPrintClient talks to (login, event,
// queues, jobs, photos, done/discard and the live line) and the guest side that adds photos.
//   dotnet run --project stubs/ElvitoWeb -- --urls http://127.0.0.1:5080 --account op@example.com:secret --event "Wedding" [--no-live]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace ElvitoWeb;

public static class ElvitoWebStub
{
    public static async Task Main(string[] args)
    {
        await Build(args).RunAsync();
    }

    public static WebApplication Build(string[] args)
    {
        bool noLive = args.Contains("--no-live");
        var builder = WebApplication.CreateBuilder(args.Where(a => a != "--no-live").ToArray());
        var site = new Site(builder.Configuration["account"] ?? "op@example.com:secret", builder.Configuration["event"] ?? "");
        var app = builder.Build();
        app.UseWebSockets();

        app.MapPost("/api/printer/login", (LoginRequest login) =>
        {
            if (login.Email != site.Email || login.Password != site.Password)
            {
                return Results.Json(new { error = "Wrong e-mail or password" }, statusCode: 401);
            }
            var token = Guid.NewGuid().ToString("N");
            site.Tokens[token] = login.Version ?? "";
            return Results.Json(new { token });
        });

        var printer = app.MapGroup("/api/printer").AddEndpointFilter(async (context, next) =>
        {
            string header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && site.Tokens.ContainsKey(header["Bearer ".Length..])
                ? await next(context)
                : Results.Json(new { error = "Not logged in" }, statusCode: 401);
        });

        printer.MapGet("/event", () => Results.Json(new { name = site.EventName }));
        printer.MapPut("/queues", (QueuesRequest request) =>
        {
            site.Queues = request.Queues ?? new();
            return Results.NoContent();
        });
        printer.MapGet("/jobs", () => Results.Json(site.Jobs.Values.Where(j => j.State == "waiting").OrderBy(j => j.CreatedAt)
            .Select(j => new { id = j.Id, logicId = j.LogicId, copies = j.Copies, createdAt = j.CreatedAt, size = j.Photo.Length })));
        printer.MapGet("/jobs/{id}/photo", (string id) =>
            site.Jobs.TryGetValue(id, out var job) ? Results.Bytes(job.Photo, "image/jpeg") : Results.NotFound());
        printer.MapPost("/jobs/{id}/done", (string id, DoneRequest done) =>
        {
            if (!site.Jobs.TryGetValue(id, out var job)) return Results.NotFound();
            (job.State, job.Reason) = done.Status == null ? ("printed", null) : ("failed", done.Status);
            return Results.NoContent();
        });
        printer.MapPost("/jobs/{id}/discard", (string id) =>
        {
            if (!site.Jobs.TryGetValue(id, out var job)) return Results.NotFound();
            job.State = "discarded";
            return Results.NoContent();
        });

        // The live line: the site sends "jobs" whenever a job is added.
        app.Map("/api/printer/live", async (HttpContext context) =>
        {
            if (noLive || !context.WebSockets.IsWebSocketRequest || !site.Tokens.ContainsKey(context.Request.Query["token"].ToString()))
            {
                context.Response.StatusCode = noLive ? 403 : 401;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            site.Live[socket] = 0;
            try
            {
                var buffer = new byte[256];
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                }
            }
            catch (Exception) { }
            finally { site.Live.TryRemove(socket, out _); }
        });

        // Guest side: a photo sent from the event page.
        app.MapPost("/api/event/photos", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "multipart/form-data expected" });
            var form = await request.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            if (file == null || file.Length == 0) return Results.BadRequest(new { error = "No photo" });
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var job = new Job
            {
                LogicId = form["logic_id"].FirstOrDefault() ?? "ID 6x4",
                Copies = int.TryParse(form["copies"].FirstOrDefault(), out var copies) ? copies : 1,
                Photo = ms.ToArray()
            };
            site.Jobs[job.Id] = job;
            await site.NudgeAsync();
            return Results.Json(new { id = job.Id });
        });
        app.MapGet("/api/event/photos", () => Results.Json(site.Jobs.Values.OrderBy(j => j.CreatedAt)
            .Select(j => new { id = j.Id, logicId = j.LogicId, copies = j.Copies, state = j.State, reason = j.Reason })));

        return app;
    }

    private sealed class Site(string account, string eventName)
    {
        public string Email { get; } = account.Split(':', 2)[0];
        public string Password { get; } = account.Split(':', 2).ElementAtOrDefault(1) ?? "";
        public string EventName { get; } = eventName;
        public ConcurrentDictionary<string, string> Tokens { get; } = new();
        public ConcurrentDictionary<string, Job> Jobs { get; } = new();
        public ConcurrentDictionary<WebSocket, byte> Live { get; } = new();
        public Dictionary<string, string> Queues { get; set; } = new();

        public async Task NudgeAsync()
        {
            foreach (var socket in Live.Keys)
            {
                try { await socket.SendAsync(Encoding.UTF8.GetBytes("jobs"), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception) { Live.TryRemove(socket, out _); }
            }
        }
    }

    private sealed class Job
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string LogicId { get; init; } = "";
        public int Copies { get; init; } = 1;
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public byte[] Photo { get; init; } = [];
        public string State { get; set; } = "waiting";
        public string? Reason { get; set; }
    }

    private sealed record LoginRequest(string? Email, string? Password, string? Version);

    private sealed record QueuesRequest(string? Version, Dictionary<string, string>? Queues);

    private sealed record DoneRequest(string? Status);
}
