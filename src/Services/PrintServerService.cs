/*
 * Hosts a small Kestrel HTTP server that accepts multipart print uploads and passes each image and
 * its logic_id to the callback given at construction. StartAsync first makes sure a Windows
 * Firewall inbound rule exists through netsh. It then builds the host with a connection middleware
 * that counts open TCP connections per non-loopback address, a permissive CORS layer and three
 * endpoints. Any endpoint records the caller as a known client when its User-Agent passes
 * IsIpadRequest, and ClientConnected fires once per address. When the last counted connection from
 * that address closes, the address is forgotten and ClientDisconnected fires.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.ComponentModel;
using System.Net;

namespace lornenix.Services;

public class PrintServerService
{
    private IHost? _host;
    private readonly int _port;
    private readonly Action<string> _logger;
    /// <summary>
    /// Awaited inside the /print request, so the response is written only after the callback
    /// finishes, and an exception from it becomes a 500.
    /// </summary>
    private readonly Func<string, byte[], Task> _onImageReceived;
    /// <summary>
    /// Addresses already announced through ClientConnected, so each is reported once until all of
    /// its connections close or the server restarts.
    /// </summary>
    private readonly HashSet<string> _knownClients = new(StringComparer.OrdinalIgnoreCase);
    // Open Kestrel connections per remote address, guarded by the _knownClients lock.
    private readonly Dictionary<string, int> _openConnections = new(StringComparer.OrdinalIgnoreCase);

    public bool IsRunning { get; private set; }
    public event Action<string>? ClientConnected;
    public event Action<string>? ClientDisconnected;

    /// <summary>
    /// Counts only announced clients; loopback callers and non-matching User-Agents never enter the
    /// set, even while their connections are open.
    /// </summary>
    public int ConnectedClientCount
    {
        get { lock (_knownClients) return _knownClients.Count; }
    }

    public PrintServerService(int port, Action<string> logger, Func<string, byte[], Task> onImageReceived)
    {
        _port = port;
        _logger = logger;
        _onImageReceived = onImageReceived;
    }

    /// <summary>
    /// Returns at once if already running. The firewall step runs before the host is built and
    /// never throws, because AddFirewallRule catches every exception.
    /// </summary>
    public async Task StartAsync()
    {
        if (IsRunning) return;

        lock (_knownClients)
        {
            _knownClients.Clear();
        }

        // Add Windows Firewall exception
        AddFirewallRule();
        
        _host = Host.CreateDefaultBuilder()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseKestrel(options =>
                {
                    // Binds on every IPv4 interface. The middleware wraps each accepted TCP
                    // connection rather than each request, so its count tracks kept-alive sockets,
                    // not HTTP calls.
                    options.Listen(IPAddress.Any, _port, listenOptions =>
                        listenOptions.Use(next => async connection =>
                        {
                            var remoteIp = (connection.RemoteEndPoint as IPEndPoint)?.Address;
                            // Loopback connections and those without an IP endpoint skip the
                            // tracking, matching the loopback check in NotifyClientConnected.
                            if (remoteIp is null || IPAddress.IsLoopback(remoteIp))
                            {
                                await next(connection);
                                return;
                            }

                            string clientIp = remoteIp.ToString();
                            lock (_knownClients)
                            {
                                // GetValueOrDefault yields 0 for an unseen address, so the first
                                // connection stores 1.
                                _openConnections[clientIp] = _openConnections.GetValueOrDefault(clientIp) + 1;
                            }

                            try
                            {
                                await next(connection);
                            }
                            finally
                            {
                                // In finally so the count drops even when the connection ends with
                                // an error.
                                NotifyConnectionClosed(clientIp);
                            }
                        }));
                });
                
                webBuilder.Configure(app =>
                {
                    // CORS support
                    app.Use(async (context, next) =>
                    {
                        context.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                        context.Response.Headers.Append("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                        context.Response.Headers.Append("Access-Control-Allow-Headers", "*");
                        
                        // Preflight requests get 200 with the headers above and never reach
                        // routing.
                        if (context.Request.Method == "OPTIONS")
                        {
                            context.Response.StatusCode = 200;
                            return;
                        }
                        
                        await next();
                    });

                    app.UseRouting();
                    
                    app.UseEndpoints(endpoints =>
                    {
                        endpoints.MapGet("/", HandleRoot);
                        endpoints.MapGet("/status", HandleStatus);
                        endpoints.MapPost("/print", HandlePrint);
                    });
                });
            })
            .Build();

        try
        {
            await _host.StartAsync();
        }
        catch
        {
            // A failed start (e.g. the port is in use) leaves no host behind for a later start.
            _host.Dispose();
            _host = null;
            throw;
        }
        // Set only after a successful start, so a failed start can be retried.
        IsRunning = true;
        _logger($"[SERVER] ? Kestrel started on port {_port}");
        _logger($"[SERVER] Listening on http://0.0.0.0:{_port}");
    }

    /// <summary>
    /// Runs netsh at most twice: a show query whose output is scanned as text, then, when the rule
    /// looks absent, an elevated add of an inbound TCP allow rule for _port. Every failure is
    /// logged and swallowed, so the server starts either way.
    /// </summary>
    private void AddFirewallRule()
    {
        try
        {
            string ruleName = "Ixlera Print Server";
            string netshPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
            
            // Check if exists
            var checkInfo = new ProcessStartInfo
            {
                FileName = netshPath,
                Arguments = $"advfirewall firewall show rule name=\"{ruleName}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            
            using var checkProcess = new Process { StartInfo = checkInfo };
            checkProcess.Start();
            // Standard output is read to the end before WaitForExit, the order that keeps the
            // child from blocking on a full output pipe.
            string output = checkProcess.StandardOutput.ReadToEnd();
            checkProcess.WaitForExit();

            // Rule not found: its name is missing from the output or a localized "no match" text appears
            // English: "No rules match..." PT: "Nenhuma regra corresponde..."
            if (!output.Contains(ruleName, StringComparison.OrdinalIgnoreCase) || 
                output.Contains("No rules match", StringComparison.OrdinalIgnoreCase) ||
                output.Contains("Nenhuma regra corresponde", StringComparison.OrdinalIgnoreCase))
            {
                _logger("[FIREWALL] Adding firewall rule...");
                
                // Attempt to add rule. This will trigger UAC. 
                var addInfo = new ProcessStartInfo
                {
                    FileName = netshPath,
                    Arguments = $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=tcp localport={_port}",
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true
                };
                
                // Shell execute with the runas verb is what requests elevation; declining the
                // prompt makes Start throw, and the inner catch logs that.
                var process = new Process { StartInfo = addInfo };
                try 
                {
                    process.Start();
                    process.WaitForExit(); // Wait for it if successful
                    _logger("[FIREWALL] ? Firewall rule added successfully");
                }
                catch 
                {
                    // Ignore - if UAC denied, app still works but probably won't be reachable
                    _logger("[FIREWALL] ? Could not add rule (run as admin to fix)");
                }
            }
            else
            {
                _logger("[FIREWALL] ? Firewall rule already exists");
            }
        }
        catch (Win32Exception w32ex)
        {
            _logger($"[FIREWALL] ? System Error executing netsh: {w32ex.Message}");
        }
        catch (Exception ex)
        {
            _logger($"[FIREWALL] ? {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing unless a host exists and is running. Announced clients are cleared without
    /// raising ClientDisconnected for them.
    /// </summary>
    public async Task StopAsync()
    {
        if (!IsRunning || _host == null) return;

        await _host.StopAsync();
        _host.Dispose();
        _host = null;
        IsRunning = false;

        lock (_knownClients)
        {
            _knownClients.Clear();
        }

        _logger("[SERVER] Kestrel stopped");
    }

    /// <summary>
    /// Returns a fixed JSON identity payload; like the other endpoints it first records the caller
    /// as a client.
    /// </summary>
    private async Task HandleRoot(HttpContext context)
    {
        NotifyClientConnected(context);
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync("""{"service":"Ixlera Print Server","version":"1.0.0","status":"online"}""");
        _logger($"[HTTP] GET / - Root endpoint accessed");
    }

    private async Task HandleStatus(HttpContext context)
    {
        NotifyClientConnected(context);
        context.Response.ContentType = "application/json";
        var status = new
        {
            status = "online",
            service = "Ixlera Print Server",
            version = "1.0.0",
            timestamp = DateTime.UtcNow.ToString("o")
        };
        await context.Response.WriteAsJsonAsync(status);
        _logger($"[HTTP] GET /status - Status check");
    }

    /// <summary>
    /// Reads the whole form, falls back to standard_6x4 when logic_id is absent, uses only the
    /// first uploaded file, and copies that file fully into memory before calling the callback. Any
    /// exception, including one from the callback, is answered with a 500 carrying the exception
    /// message.
    /// </summary>
    private async Task HandlePrint(HttpContext context)
    {
        try
        {
            NotifyClientConnected(context);
            _logger($"[HTTP] POST /print - Receiving print job...");
            
            if (!context.Request.HasFormContentType)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsJsonAsync(new { error = "Content-Type must be multipart/form-data" });
                _logger($"[ERROR] Invalid content type");
                return;
            }

            var form = await context.Request.ReadFormAsync();
            var logicId = form["logic_id"].FirstOrDefault() ?? "standard_6x4";
            
            _logger($"[HTTP] Logic ID: {logicId}");
            
            var file = form.Files.FirstOrDefault();
            if (file == null || file.Length == 0)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsJsonAsync(new { error = "No image file provided" });
                _logger($"[ERROR] No image file in request");
                return;
            }

            _logger($"[HTTP] Received file: {file.FileName} ({file.Length} bytes)");
            
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var imageData = ms.ToArray();

            // Process the image
            await _onImageReceived(logicId, imageData);

            context.Response.StatusCode = 200;
            await context.Response.WriteAsJsonAsync(new { 
                success = true, 
                message = "Print job received",
                logic_id = logicId,
                size = imageData.Length
            });
            
            _logger($"[HTTP] Print job accepted for logic: {logicId}");
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            _logger($"[ERROR] {ex.Message}");
        }
    }

    /// <summary>
    /// Filters out loopback callers and non-matching User-Agents, then adds the address under the
    /// lock. The log and event run outside the lock, and only when Add reports a new entry.
    /// </summary>
    private void NotifyClientConnected(HttpContext context)
    {
        var remoteIp = context.Connection.RemoteIpAddress;
        if (remoteIp is null || IPAddress.IsLoopback(remoteIp))
        {
            return;
        }

        if (!IsIpadRequest(context))
        {
            return;
        }

        string clientIp = remoteIp.ToString();
        bool firstSeenIp;

        lock (_knownClients)
        {
            firstSeenIp = _knownClients.Add(clientIp);
        }

        if (!firstSeenIp)
        {
            return;
        }

        string message = $"iPad connected from {clientIp}";
        _logger($"[CLIENT] {message}");
        ClientConnected?.Invoke(message);
    }

    /// <summary>
    /// Decrements the per-address count. Two kept-alive connections from one address give 2: the
    /// first close leaves 1 and returns, and the second removes the entry and raises
    /// ClientDisconnected if the address was announced. An address that never passed IsIpadRequest
    /// is removed silently.
    /// </summary>
    private void NotifyConnectionClosed(string clientIp)
    {
        lock (_knownClients)
        {
            int open = _openConnections.GetValueOrDefault(clientIp) - 1;
            if (open > 0)
            {
                _openConnections[clientIp] = open;
                return;
            }

            _openConnections.Remove(clientIp);
            // Forgotten, so the next request from this iPad announces it again.
            if (!_knownClients.Remove(clientIp))
            {
                return;
            }
        }

        string message = $"iPad disconnected from {clientIp}";
        _logger($"[CLIENT] {message}");
        ClientDisconnected?.Invoke(message);
    }

    /// <summary>
    /// Looks only at the User-Agent header: an empty header returns false, an explicit device token
    /// matches directly, and otherwise both desktop-style tokens must appear.
    /// </summary>
    private static bool IsIpadRequest(HttpContext context)
    {
        string userAgent = context.Request.Headers.UserAgent.ToString();
        if (string.IsNullOrWhiteSpace(userAgent))
        {
            return false;
        }

        if (userAgent.Contains("iPad", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // iPadOS Safari may report a desktop-like UA, with no "Mobile" token.
        return userAgent.Contains("Macintosh", StringComparison.OrdinalIgnoreCase)
            && userAgent.Contains("Safari", StringComparison.OrdinalIgnoreCase);
    }
}
