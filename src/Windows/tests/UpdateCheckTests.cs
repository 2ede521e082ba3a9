/*
 * Serves a release answer at the update path from a Site and checks that UpdateCheck.LatestAsync
 * returns a release only for a 200 JSON answer with a download address and a version above
 * Program.Version.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace AlvoMex.Windows.Tests;

public class UpdateCheckTests
{
    public const string Payload =
        "{\"release\": {\"version\": \"VERSION\", \"downloadUrl\": \"https://alvomex.example/dl\", \"notes\": \"Faster\"}}";

    /// <summary>
    /// One major version above the running one: running 1.4.2 gives 2.0.0.
    /// </summary>
    public static string Newer => new Version(Version.Parse(Program.Version).Major + 1, 0, 0).ToString();

    [Theory]
    [InlineData(200, Payload, "NEWER", true)]
    [InlineData(200, Payload, "RUNNING", false)]
    [InlineData(200, Payload, "0.0.1", false)]
    [InlineData(200, "{\"release\": null}", "", false)]
    [InlineData(200, "{\"release\": {\"version\": \"VERSION\", \"notes\": \"Faster\"}}", "NEWER", false)]
    [InlineData(200, "not json", "", false)]
    [InlineData(404, Payload, "NEWER", false)]
    public async Task Only_a_genuine_upgrade_is_offered(int status, string body, string version, bool offered)
    {
        // NEWER and RUNNING become versions known only at run time, and VERSION in the body takes
        // that value, so an equal or older version is expected to give null.
        version = version.Replace("NEWER", Newer).Replace("RUNNING", Program.Version);
        using var site = new Site((Site.UpdatePath, status, body.Replace("VERSION", version)));

        var release = await UpdateCheck.LatestAsync();

        if (offered)
            Assert.Equal((version, "https://alvomex.example/dl", "Faster"), (release?.Version, release?.DownloadUrl, release?.Notes));
        else
            Assert.Null(release);
    }
}
