/*
 * Serves fixed routes over HTTP on a free loopback port from a background thread and records every
 * requested path, so a test can count fetches with Count while Until pumps window messages as it
 * waits. The constructor also sets ALVOMEX_UPDATE_URL to this site, so the update check of this
 * process, and of processes started afterwards that inherit the variable, asks here. Test
 * parallelization is off, so only one site owns that variable at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoMex.Windows.Tests;

/// <summary>
/// The site a test serves on 127.0.0.1: each path's status and body, and the paths asked for.
/// The update check of the process and of the programs it starts asks it too.
/// </summary>
sealed class Site : IDisposable
{
    public const string Market = "<h1>Market</h1><p><a href=\"portfolio.html\">Portfolio</a></p>";
    public const string UpdatePath = "/api/v1/releases/latest";

    readonly HttpListener listener = new();
    readonly List<string> requests = new();

    public Site(params (string Path, int Status, string Body)[] routes)
    {
        // Port 0 lets the system choose a free port, which is read here and then released for
        // HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Authority = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Root + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Close in Dispose makes GetContext throw, which ends this loop and the thread.
                try { context = listener.GetContext(); } catch { return; }
                string path = context.Request.Url.AbsolutePath;
                // Locked because Count reads the list from the test thread while this thread
                // writes to it.
                lock (requests) requests.Add(path);
                // An unknown path gives the default tuple, whose null Path selects 404 with an
                // empty body; with duplicate paths, the first route wins.
                var route = routes.FirstOrDefault(r => r.Path == path);
                byte[] body = Encoding.UTF8.GetBytes(route.Body ?? "");
                context.Response.StatusCode = route.Path is null ? 404 : route.Status;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("ALVOMEX_UPDATE_URL", Root + UpdatePath);
    }

    public string Authority { get; }
    public string Root => "http://" + Authority;

    public int Count(string path)
    {
        lock (requests) return requests.Count(p => p == path);
    }

    public void Dispose() => listener.Close();

    /// <summary>Pumps this thread's window messages until done, for at most 20 seconds.</summary>
    public static bool Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(20)) return false;
            // The test thread owns the form, so its messages only move while this loop pumps them;
            // the call returns false after 20 seconds.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }
}
