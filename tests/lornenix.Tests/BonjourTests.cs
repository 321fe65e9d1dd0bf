/*
 * Checks that a running BonjourService answers mDNS browsing. It starts on a free port and must
 * report running with a non-loopback advertised address. A separate MulticastService then sends a
 * PTR query for _ixlera._tcp.local and waits for an answer whose first label is the service name.
 * After Stop in the finally block, IsRunning must be false.
 */
using lornenix.Services;
using Makaretu.Dns;
using Xunit;

namespace lornenix.Tests;

public class BonjourTests
{
    [Fact]
    public async Task Advertisement_AnswersAPtrQuery_UntilStopped()
    {
        var log = new List<string>();
        var bonjour = new BonjourService("Booth Test", TestPhotos.FreePort(), log.Add);
        await bonjour.StartAsync();
        try
        {
            Assert.True(bonjour.IsRunning, string.Join("\n", log));
            Assert.NotEqual("127.0.0.1", bonjour.GetCurrentAdvertisedIp());

            // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
            // AnswerReceived handler on the receive thread; TrySetResult ignores any later
            // answers.
            var answered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var mdns = new MulticastService();
            mdns.AnswerReceived += (_, e) =>
            {
                var ptr = e.Message.Answers.OfType<PTRRecord>().FirstOrDefault(r => r.Name.ToString() == "_ixlera._tcp.local");
                if (ptr != null) answered.TrySetResult(ptr.DomainName.Labels[0]);
            };
            mdns.Start();
            mdns.SendQuery("_ixlera._tcp.local", type: DnsType.PTR);

            Assert.Equal("Booth Test", await TestPhotos.Within(answered.Task));
        }
        finally
        {
            bonjour.Stop();
        }
        Assert.False(bonjour.IsRunning);
    }
}
