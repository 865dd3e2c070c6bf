/*
 * Serves one canned update answer from a local HttpListener, points PC2_UPDATE_URL at it and
 * checks the status that UpdateService.CheckAsync derives against this assembly's 1.0.0.0. The
 * cases are a newer version, a mandatory flag, a minimum above the current version, an equal
 * version and a body that is not JSON.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using pc2.Services;
using Xunit;

namespace pc2.Tests;

public class UpdateServiceTests
{
    // The checking assembly (this one) is version 1.0.0.0.
    [Theory]
    [InlineData("""{"latestVersion":"9.0.0","downloadUrl":"x"}""", UpdateCheckStatus.Available)]
    [InlineData("""{"latestVersion":"9.0.0","mandatory":true}""", UpdateCheckStatus.Required)]
    [InlineData("""{"latestVersion":"1.0.0","minSupportedVersion":"2.0.0"}""", UpdateCheckStatus.Required)]
    [InlineData("""{"latestVersion":"1.0.0"}""", UpdateCheckStatus.UpToDate)]
    [InlineData("not json", UpdateCheckStatus.Failed)]
    public async Task CheckReadsTheAnswerFromTheConfiguredAddress(string body, UpdateCheckStatus expected)
    {
        // Binding to port 0 makes the OS pick a free port; the probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });

        Environment.SetEnvironmentVariable("PC2_UPDATE_URL", $"http://127.0.0.1:{port}/update.json");
        try
        {
            UpdateCheckResult result = await UpdateService.CheckAsync();
            Assert.Equal(expected, result.Status);
            // Awaiting the server confirms the request arrived and rethrows any error from serving
            // it.
            await serve;
        }
        finally
        {
            // Cleared in finally so later tests do not reach the stopped listener.
            Environment.SetEnvironmentVariable("PC2_UPDATE_URL", null);
        }
    }
}
