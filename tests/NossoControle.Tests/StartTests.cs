/*
 * These tests check the first calls the program makes to the WebView2 substitute at startup. With
 * --dev it maps the renderer folder to a virtual host, opens the dev tools and navigates there.
 * Without a flag it navigates to the remote app URL. When that fails to load, it shows an offline
 * page.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace NossoControle.Tests
{
    public class StartTests
    {
        [Fact]
        public void DevStartLoadsTheRendererFolder()
        {
            using var app = new RunningApp("--dev");
            // StringEnumConverter writes the access kind as its name, "Allow".
            Assert.Equal(new[] { "nosso-controle.local", Path.Combine(app.Dir, "renderer"), "Allow" },
                RunningApp.Args(app.WaitFor("SetVirtualHostNameToFolderMapping ")));
            app.WaitFor("OpenDevToolsWindow");
            Assert.Equal("http://nosso-controle.local/index.html", RunningApp.Args(app.WaitFor("Navigate "))[0]);
        }

        [Fact]
        public void ProductionStartShowsTheOfflinePageWhenTheServerIsUnreachable()
        {
            using var app = new RunningApp();
            var url = RunningApp.Args(app.WaitFor("Navigate "))[0];
            // The URL carries the version and t, which is a Unix time in seconds.
            var match = Regex.Match(url, @"^https://meu-controle\.example/app\?v=1\.4\.3\.5&t=(\d+)$");
            Assert.True(match.Success, url);
            Assert.InRange(long.Parse(match.Groups[1].Value), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // The example host cannot be reached, so the substitute reports a failed navigation
            // and the program falls back to NavigateToString.
            var offlinePage = RunningApp.Args(app.WaitFor("NavigateToString "))[0];
            Assert.Contains("Sem conexão com o servidor", offlinePage);
            // The retry button has to reload exactly the URL that failed.
            Assert.Contains($"onclick=\"location.href='{url}'\"", offlinePage);
        }
    }
}
