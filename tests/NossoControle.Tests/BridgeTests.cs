/*
 * Each test starts the compiled program through RunningApp and plays the page. It writes a message
 * such as {"action":...,"id":n} on the program's standard input and reads the matching
 * PostWebMessageAsJson line, then checks its value or its error. Some tests also wait for lines
 * that child processes print to the same output. A new process and a new copy folder are made for
 * each RunningApp, and both go away when the using scope ends.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace NossoControle.Tests
{
    // As chamadas de window.electronAPI, postadas como a página as posta: {action, id, ...}
    public class BridgeTests
    {
        [Fact]
        public void GetVersion()
        {
            using var app = new RunningApp("--dev");
            Assert.Equal("1.4.3.5", (string)app.Call("""{"action":"getVersion","id":1}""")["value"]);
        }

        [Fact]
        public void GetConfigByMode()
        {
            // The file has a comment line, a blank line, spaces around a key and its value, a
            // value that contains '=' and an unused key. The expected API_KEY is "abc=123", so
            // only the first '=' may split a line.
            var env = "# comentário\n\n API_URL = http://127.0.0.1:5000/api \nAPI_KEY=abc=123\nOUTRA=x\n";
            // With --dev or --mock the settings come from .env.development. With no flag, a fixed
            // production URL and a placeholder key are expected even though the file exists.
            foreach (var (flag, apiUrl, apiKey, isDev, isMock) in new[]
            {
                ("--dev", "http://127.0.0.1:5000/api", "abc=123", true, false),
                ("--mock", "http://127.0.0.1:5000/api", "abc=123", true, true),
                ("", "https://meu-controle.example/api/v1", "YOUR_API_KEY", false, false),
            })
            {
                using var app = new RunningApp(flag, env);
                var config = app.Call("""{"action":"getConfig","id":1}""")["value"];
                Assert.Equal((apiUrl, apiKey, isDev, isMock),
                    ((string)config["apiUrl"], (string)config["apiKey"], (bool)config["isDev"], (bool)config["isMock"]));
            }
        }

        [Fact]
        public void OpenExternalRejectsAnythingButWebLinks()
        {
            using var app = new RunningApp("--dev");
            // An empty URL and a bare program name get the same rejection.
            Assert.Equal("URL inválida", (string)app.Call("""{"action":"openExternal","url":"","id":1}""")["error"]);
            Assert.Equal("URL inválida", (string)app.Call("""{"action":"openExternal","url":"rundll32.exe","id":2}""")["error"]);
        }

        [Fact]
        public void LaunchClickOnceRunsRundll32ForHttpUrlsOnly()
        {
            using var app = new RunningApp("--dev");
            Assert.True((bool)app.Call("""{"action":"launchClickOnce","url":"https://meu-controle.example/app.application","id":1}""")["value"]);
            // WaitFor skips any earlier output lines. RunningApp puts stubs/bin first on PATH, so
            // the rundll32.exe started here is the stub, and its line has to show the ClickOnce
            // verb followed by the URL.
            Assert.Equal("rundll32.exe dfshim.dll,ShOpenVerbApplication https://meu-controle.example/app.application", app.WaitFor("rundll32.exe"));
            Assert.Equal("URL inválida", (string)app.Call("""{"action":"launchClickOnce","url":"","id":2}""")["error"]);
            // A file: URL is refused even though it points to an .application file.
            Assert.Equal("URL inválida", (string)app.Call("""{"action":"launchClickOnce","url":"file:///tmp/app.application","id":3}""")["error"]);
        }

        [Fact]
        public void Minimize()
        {
            using var app = new RunningApp("--dev");
            Assert.True((bool)app.Call("""{"action":"minimize","id":1}""")["value"]);
        }

        [Fact]
        public void QuitExitsWithCodeZero()
        {
            using var app = new RunningApp("--dev");
            // Send does not wait for a reply, because a quit gives the program no chance to
            // answer. Exit fails after 30 seconds.
            app.Send("""{"action":"quit","id":1}""");
            Assert.Equal(0, app.Exit());
        }

        [Fact]
        public void ExportPdfWritesTheHtmlToATempFile()
        {
            using var app = new RunningApp("--dev");
            app.Call("""{"action":"exportPDF","html":"<h1>Ata da reunião</h1>","id":1}""");
            // TMPDIR points to app.TempDir, so the file lands there. Assert.Single also proves
            // that only one such file was written.
            var file = Assert.Single(Directory.GetFiles(app.TempDir, "nosso-controle-ata-*.html"));
            Assert.Equal("<h1>Ata da reunião</h1>", File.ReadAllText(file));
            Assert.Equal("Conteúdo HTML vazio", (string)app.Call("""{"action":"exportPDF","html":"","id":2}""")["error"]);
        }

        [Fact]
        public async Task DownloadAndInstall()
        {
            using var app = new RunningApp("--dev");
            Assert.Equal("URL do instalador inválida", (string)app.Call("""{"action":"downloadAndInstall","url":"","id":1}""")["error"]);

            // Binding port 0 and stopping right away gives a port where nothing listens, so the
            // download fails with a connection error.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.StartsWith("Erro ao baixar instalador:",
                (string)app.Call($$"""{"action":"downloadAndInstall","url":"http://127.0.0.1:{{closedPort}}/setup.exe","id":2}""")["error"]);
            // Só do host do API_URL (127.0.0.1 no .env.development do teste)
            Assert.Equal("URL do instalador inválida",
                (string)app.Call($$"""{"action":"downloadAndInstall","url":"http://localhost:{{closedPort}}/setup.exe","id":3}""")["error"]);

            var installer = File.ReadAllBytes(Path.Combine(RunningApp.Root, "tests", "Installer", "bin", "Debug", "Installer.exe"));
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // This is a one-shot HTTP server. It reads request lines up to the blank line that
            // ends the headers, then sends a 200 response with Content-Length and the installer
            // bytes.
            var serving = Task.Run(() =>
            {
                using var client = server.AcceptTcpClient();
                using var stream = client.GetStream();
                var request = new StreamReader(stream);
                while (!string.IsNullOrEmpty(request.ReadLine())) { }
                stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {installer.Length}\r\nConnection: close\r\n\r\n"));
                stream.Write(installer);
            });
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            // Send is used instead of Call because progress scripts come out before the reply.
            // Call would skip those lines, and the loop below would then wait in vain.
            app.Send($$"""{"action":"downloadAndInstall","url":"http://127.0.0.1:{{port}}/setup.exe","id":4}""");
            Assert.Contains("detail: { pct: 0 }", RunningApp.Args(app.WaitFor("ExecuteScriptAsync "))[0]);
            // Each WaitFor takes the next ExecuteScriptAsync line. Steps between 0 and 100 are
            // read and thrown away.
            while (!RunningApp.Args(app.WaitFor("ExecuteScriptAsync "))[0].Contains("detail: { pct: 100 }")) { }
            var answer = app.Answer();
            await serving;
            server.Stop();

            Assert.True((bool)answer["value"]["success"]);
            Assert.Equal("Download concluído. Iniciando instalação...", (string)answer["value"]["message"]);
            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(app.TempDir, "NossoControleSetup.exe")));
            // The downloaded file is the test installer, and this line proves it was started.
            app.WaitFor("Instalador de teste iniciado");
            Assert.Equal(0, app.Exit());
        }

        [Fact]
        public void UnknownActionsAndMessagesWithoutId()
        {
            using var app = new RunningApp("--dev");
            Assert.Equal("Ação desconhecida ou não suportada: imprimir", (string)app.Call("""{"action":"imprimir","id":1}""")["error"]);
            // No reply may come for a message without an id. Otherwise Answer would read that
            // reply first, and the id check below would fail.
            app.Send("""{"action":"getVersion"}""");
            Assert.Equal(2, (int)app.Call("""{"action":"getVersion","id":2}""")["id"]);
        }
    }
}
