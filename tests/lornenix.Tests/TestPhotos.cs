/*
 * Helpers for the tests: one-colour JPEGs made with SkiaSharp, reading back an image's size,
 * finding a free local TCP port, and awaiting a task with a time limit. Nothing in it keeps state
 * between calls.
 */
using System.Net;
using System.Net.Sockets;
using SkiaSharp;

namespace lornenix.Tests;

internal static class TestPhotos
{
    /// <summary>A JPEG of the given size, filled with one colour.</summary>
    public static byte[] Jpeg(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }

    public static (int Width, int Height) SizeOf(byte[] jpeg)
    {
        using var bitmap = SKBitmap.Decode(jpeg);
        return (bitmap.Width, bitmap.Height);
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick an unused port, which is read back and then released for
        // the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<T> Within<T>(Task<T> task, int seconds = 10)
    {
        // The time limit does not cancel the task. It only stops waiting and throws.
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException($"Nothing happened within {seconds}s");
        // Awaiting the finished task gives its result or throws its exception.
        return await task;
    }
}
