/*
 * Runs update checks against a local HTTP feed and reads the text that UpdateWindow shows. Serve
 * starts an HttpListener that returns the same JSON to every request and points the
 * XDECORATION_UPDATE_FEED variable at it. Check opens the window and pumps messages until its
 * "Checking" text is gone.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using XDecoration.Core;
using XDecoration.Core.Update;
using Xunit;

namespace XDecoration.Tests;

public class UpdateTests
{
    internal static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped again, so only
        // the number is returned.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Serves <paramref name="feed"/> on 127.0.0.1 and points the update check at it.</summary>
    internal static HttpListener Serve(string feed)
    {
        string prefix = $"http://127.0.0.1:{FreePort()}/";
        var server = new HttpListener();
        server.Prefixes.Add(prefix);
        server.Start();
        // Answers requests in the background until the caller disposes the listener.
        Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(feed);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("XDECORATION_UPDATE_FEED", prefix + "updates.json");
        return server;
    }

    /// <summary>Opens the window as the programs do and returns its text once the check is done.</summary>
    internal static string Check(string version, bool beta)
    {
        using var window = new UpdateWindow(new UpdateOptions { ProductName = "X-Decoration", DisplayVersion = version, Beta = beta });
        window.Show();
        // Joins the texts of the visible controls inside the window's first container with " | ",
        // the separator the assertions expect.
        string Texts() => string.Join(" | ", window.Controls[0].Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Text));
        // Waits at most 500 rounds of 20 ms, about ten seconds.
        for (int i = 0; i < 500 && Texts().Contains("Checking"); i++) { Application.DoEvents(); Thread.Sleep(20); }
        return Texts();
    }

    [Fact]
    public void Window_FindsNewerVersionsOnTheChannelsFollowed_AndReportsAnUnreadableFeed()
    {
        Loc.SetChoice(LanguageChoice.English);
        using (Serve("""
            // test feed
            { "X-Decoration": {
                "stable": { "version": "1.1.0", "url": "https://example.test/stable" },
                "beta": { "version": "1.2.0 beta", "url": "https://example.test/beta" } } }
            """))
        {
            // Without beta only the stable 1.1.0 counts, so "1.0.0 beta" is told to update and
            // 1.1.0 is current. With beta, 1.2.0 beta is offered.
            Assert.Contains("A new version is available: 1.1.0. You have 1.0.0 beta. | Go to the download page", Check("1.0.0 beta", beta: false));
            Assert.Contains("You have the newest version (1.1.0)", Check("1.1.0", beta: false));
            Assert.Contains("A new version is available: 1.2.0 beta", Check("1.1.0", beta: true));
        }
        // Nothing listens on this port, so reading the feed fails and no download link may appear.
        Environment.SetEnvironmentVariable("XDECORATION_UPDATE_FEED", $"http://127.0.0.1:{FreePort()}/updates.json");
        string failed = Check("1.0.0", beta: true);
        Assert.Contains("could not be read", failed);
        Assert.DoesNotContain("download page", failed);
    }
}
