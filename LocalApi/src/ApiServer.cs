using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace NivalisModdingToolkit;

/// <summary>
/// JSON endpoints on a loopback HTTP listener. The listener only queues requests; <see cref="Pump"/>
/// answers them on the game's main thread, so handlers may read game state.
/// </summary>
internal sealed class ApiServer : IDisposable
{
    /// <summary>The port unless the environment variable NIVALIS_API_PORT names another.</summary>
    public const int DefaultPort = 7117;

    private readonly HttpListener listener = new();
    private readonly ConcurrentQueue<HttpListenerContext> pending = new();
    private readonly Dictionary<(string Method, string Path), Func<NameValueCollection, object>> routes = new();
    private readonly Action<string> log;

    public ApiServer(Action<string> log)
    {
        this.log = log;
        // A missing or unparsable NIVALIS_API_PORT falls back to DefaultPort.
        var port = int.TryParse(Environment.GetEnvironmentVariable("NIVALIS_API_PORT"), out var chosen) ? chosen : DefaultPort;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The accept loop runs unawaited; a failure at Start throws from the constructor before it
        // begins.
        _ = Listen();
        log($"Local API listening on http://127.0.0.1:{port}/");
    }

    /// <summary>A handler returns an object answered as JSON, or a Task of PNG bytes answered as image/png.</summary>
    public ApiServer Map(string method, string path, Func<NameValueCollection, object> handler)
    {
        // Mapping the same method and path again replaces the earlier handler; returning this lets
        // calls be chained.
        routes[(method, path)] = handler;
        return this;
    }

    private async Task Listen()
    {
        while (listener.IsListening)
        {
            // After Stop or Close, the pending accept throws while IsListening is false, which
            // ends the loop quietly; other listener errors are logged and the loop keeps
            // accepting.
            try { pending.Enqueue(await listener.GetContextAsync().ConfigureAwait(false)); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (HttpListenerException exception) { log("Local API listener: " + exception.Message); }
        }
    }

    public void Pump()
    {
        while (pending.TryDequeue(out var context))
        {
            var request = context.Request;
            // Trimming means "/ui/" matches a route mapped as "/ui", and the root "/" becomes "",
            // so a root route must be mapped with an empty path.
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            try
            {
                // A path that is known under another method gets 405 rather than 404.
                if (!routes.TryGetValue((request.HttpMethod, path), out var handler))
                    throw routes.Keys.Any(route => route.Path == path)
                        ? new ApiFailure(405, $"{request.HttpMethod} is not allowed on {path}.")
                        : new ApiFailure(404, $"No endpoint {path}.");
                var result = handler(request.QueryString);
                // The image is answered without awaiting, so Pump carries on with the queue while
                // the screenshot is still pending.
                if (result is Task<byte[]> image) _ = AnswerImage(context, image);
                else Answer(context, 200, result);
            }
            catch (Exception exception)
            {
                Fail(context, exception);
            }
        }
    }

    private async Task AnswerImage(HttpListenerContext context, Task<byte[]> image)
    {
        try
        {
            // Failures of the image task, including ApiFailure 504 from ReadWhenReady, go through
            // Fail and are answered as JSON.
            var bytes = await image.ConfigureAwait(false);
            context.Response.ContentType = "image/png";
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            context.Response.Close();
        }
        catch (Exception exception) { Fail(context, exception); }
    }

    private void Fail(HttpListenerContext context, Exception exception)
    {
        // Expected failures send their message without logging it.
        if (exception is ApiFailure failure) Answer(context, failure.StatusCode, new { Error = failure.Message });
        else
        {
            log($"Local API {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} failed: {exception}");
            Answer(context, 500, new { Error = exception.Message });
        }
    }

    private static void Answer(HttpListenerContext context, int status, object body)
    {
        // If serialization or writing throws, the connection is aborted instead of answered.
        try
        {
            // Serializing with the runtime type keeps every property of anonymous objects and
            // records passed as object.
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, body.GetType()));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (Exception) { context.Response.Abort(); }
    }

    public void Dispose()
    {
        // Stopping first ends the Listen loop; requests still queued are then aborted so they are
        // not left open.
        listener.Stop();
        listener.Close();
        while (pending.TryDequeue(out var context)) context.Response.Abort();
    }
}

internal static class ScreenshotFile
{
    /// <summary>
    /// Requiring at least 20 bytes lets the 8-byte prefix and the 12-byte suffix both fit without
    /// overlap, and a file whose fixed ending has not yet been written fails the check.
    /// </summary>
    public static bool IsCompletePng(byte[] bytes) => bytes.Length >= 20 &&
        bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
        bytes.AsSpan(bytes.Length - 12).SequenceEqual(new byte[] { 0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130 });

    public static async Task<byte[]> ReadWhenReady(string path, CancellationToken cancellation)
    {
        // Linking means either the caller's token or the eight-second timer stops the wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            while (true)
            {
                deadline.Token.ThrowIfCancellationRequested();
                // A missing file and IOExceptions whose low HResult word is 32 or 33 are retried;
                // any other IOException is passed on to the caller.
                try
                {
                    var bytes = await File.ReadAllBytesAsync(path, deadline.Token).ConfigureAwait(false);
                    if (IsCompletePng(bytes)) return bytes;
                }
                catch (FileNotFoundException) { }
                catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33) { }
                // At 50 ms per attempt, the eight-second limit allows roughly 160 reads.
                await Task.Delay(50, deadline.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only the timer's cancellation becomes 504; if the caller cancelled, the
            // OperationCanceledException is passed on unchanged.
            throw new ApiFailure(504, "Screenshot was not completed within eight seconds. Ensure the game is rendering.");
        }
    }
}

/// <summary>
/// Carries the HTTP status that Fail uses for the response.
/// </summary>
internal sealed class ApiFailure(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
