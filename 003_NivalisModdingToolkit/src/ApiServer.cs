using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace NivalisModdingToolkit;

internal static class ScreenshotFile
{
    /// <summary>
    /// The first 8 and last 12 bytes must match fixed values, so 20 bytes is the shortest input
    /// that can hold both without overlap.
    /// </summary>
    public static bool IsCompletePng(byte[] bytes) => bytes.Length >= 20 &&
        bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
        bytes.AsSpan(bytes.Length - 12).SequenceEqual([.. new byte[] { 0, 0, 0, 0, 73, 69, 78, 68 }, .. new byte[] { 174, 66, 96, 130 }]);

    /// <summary>
    /// Polls until the file holds a complete image, so a file still being written is never
    /// returned; gives up after eight seconds.
    /// </summary>
    public static async Task<byte[]> ReadWhenReady(string path, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            while (true)
            {
                deadline.Token.ThrowIfCancellationRequested();
                try
                {
                    var bytes = await File.ReadAllBytesAsync(path, deadline.Token).ConfigureAwait(false);
                    // A partly written file fails the check and is read again on the next pass.
                    if (IsCompletePng(bytes)) return bytes;
                }
                catch (FileNotFoundException) { }
                catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33) { }
                await Task.Delay(50, deadline.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new ApiFailure(504, "Screenshot was not completed within eight seconds. Ensure the game is rendering.");
        }
    }
}

internal sealed class ApiFailure(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
