using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace lornenix.Services;

/// <summary>
/// Advertises the print server over mDNS / DNS-SD as service type _ixlera._tcp, so the iPad
/// finds it on the local network without typing an address.
/// </summary>
public class BonjourService
{
    private const string ServiceType = "_ixlera._tcp";

    private readonly string _serviceName;
    private readonly int _port;
    private readonly Action<string> _logger;

    private MulticastService? _mdns;
    private ServiceDiscovery? _discovery;
    private ServiceProfile? _profile;
    private IPAddress? _advertisedIp;

    public bool IsRunning { get; private set; }

    public BonjourService(string serviceName, int port, Action<string> logger)
    {
        _serviceName = serviceName;
        _port = port;
        _logger = logger;
    }

    public async Task StartAsync()
    {
        if (IsRunning) return;

        try
        {
            _advertisedIp = FindLocalIPv4();
            _mdns = new MulticastService();
            _discovery = new ServiceDiscovery(_mdns);
            _profile = new ServiceProfile(_serviceName, ServiceType, (ushort)_port, new[] { _advertisedIp });
            _mdns.Start();
            _discovery.Advertise(_profile);
            IsRunning = true;

            _logger($"[BONJOUR] Advertising '{_serviceName}' ({ServiceType}) on {_advertisedIp}:{_port}");
            // Announce sends two unsolicited answers one second apart, so it runs off the caller's thread.
            await Task.Run(() => _discovery.Announce(_profile));
        }
        catch (Exception ex)
        {
            _logger($"[BONJOUR] Failed to start: {ex.Message}");
            Stop();
        }
    }

    public string GetCurrentAdvertisedIp()
    {
        return (_advertisedIp ?? FindLocalIPv4()).ToString();
    }

    public async Task RefreshAsync(string reason)
    {
        if (!IsRunning || _discovery == null || _profile == null) return;

        _logger($"[BONJOUR] Refreshing advertisement ({reason})");
        if (!FindLocalIPv4().Equals(_advertisedIp))
        {
            // The address changed: withdraw the old record and advertise again on the new one.
            Stop();
            await StartAsync();
            return;
        }

        await Task.Run(() => _discovery.Announce(_profile));
    }

    public void Stop()
    {
        try
        {
            if (_discovery != null && _profile != null && IsRunning)
            {
                _discovery.Unadvertise(_profile);
                _logger("[BONJOUR] Advertisement withdrawn");
            }
        }
        catch (Exception ex)
        {
            _logger($"[BONJOUR] Goodbye failed: {ex.Message}");
        }
        finally
        {
            _discovery?.Dispose();
            _mdns?.Stop();
            _mdns?.Dispose();
            _discovery = null;
            _mdns = null;
            _profile = null;
            IsRunning = false;
        }
    }

    /// <summary>
    /// The first IPv4 address of this machine that is not loopback; loopback only when there is no other.
    /// </summary>
    private static IPAddress FindLocalIPv4()
    {
        return MulticastService.GetIPAddresses()
            .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
            ?? IPAddress.Loopback;
    }
}
