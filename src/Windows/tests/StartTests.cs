/*
 * Starts the built executable under mono with each combination of arguments and ALVOMEX_APP_URL,
 * and passes once the program fetches /app/ from a local Site.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlvoMex.Windows.Tests;

public class StartTests
{
    [Theory]
    [InlineData("--url {0}/app/", null)]
    [InlineData("", "{0}/app/")]
    [InlineData("--url app/", "{0}/app/")]
    public void Program_opens_the_start_address(string args, string? appUrl)
    {
        using var site = new Site(("/app/", 200, Site.Market));
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlvoMex.Windows.exe");
        var start = new ProcessStartInfo("mono", $"\"{exe}\" " + string.Format(args, site.Root))
        {
            UseShellExecute = false,
        };
        // Removing the inherited value keeps the test runner's environment from reaching the first
        // case, which relies on --url alone.
        start.EnvironmentVariables.Remove("ALVOMEX_APP_URL");
        // In the third case the relative --url app/ comes with this variable, and /app/ is still
        // expected to be fetched.
        if (appUrl is not null) start.EnvironmentVariables["ALVOMEX_APP_URL"] = string.Format(appUrl, site.Root);

        using var app = Process.Start(start);
        try
        {
            Assert.True(Site.Until(() => site.Count("/app/") > 0));
        }
        finally
        {
            // Killing in finally stops the program even when the wait times out and the assert
            // fails.
            app.Kill();
        }
    }
}
