using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit.Sdk;

namespace NossoControle.Tests
{
    // O programa compilado rodando como o usuário o roda (mono NossoControle.exe [--dev|--mock], no display do Xvfb),
    // numa cópia da pasta de saída com o .env.development e o renderer/ do próprio teste.
    // A página é o console do substituto do WebView2: mensagens na entrada padrão, chamadas na saída padrão.
    public sealed class RunningApp : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Dir;
        public readonly string TempDir;
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly List<string> skipped = new List<string>();

        public RunningApp(string flag = "", string env = "API_URL=http://127.0.0.1:1/api\nAPI_KEY=chave-de-teste\n")
        {
            Dir = Directory.CreateTempSubdirectory("nosso-controle-").FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "src", "bin", "Debug")))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(Dir, ".env.development"), env);
            Directory.CreateDirectory(Path.Combine(Dir, "renderer"));
            File.WriteAllText(Path.Combine(Dir, "renderer", "index.html"), "<title>Nosso Controle</title>");
            TempDir = Directory.CreateDirectory(Path.Combine(Dir, "tmp")).FullName;

            var info = new ProcessStartInfo("mono", "NossoControle.exe " + flag)
            {
                WorkingDirectory = Dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.Environment["TMPDIR"] = TempDir;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            process.Start();
            process.BeginOutputReadLine();
        }

        // A próxima linha da saída que começa com prefix; as outras ficam para as próximas esperas,
        // já que os processos filhos (rundll32.exe, o instalador) escrevem na mesma saída em qualquer ordem
        public string WaitFor(string prefix)
        {
            var line = skipped.Find(l => l.StartsWith(prefix));
            if (line != null)
            {
                skipped.Remove(line);
                return line;
            }
            while (lines.TryTake(out line, TimeSpan.FromSeconds(30)))
            {
                if (line.StartsWith(prefix)) return line;
                skipped.Add(line);
            }
            throw new XunitException($"Esperava uma linha com '{prefix}'; saída:\n{string.Join("\n", skipped)}");
        }

        // Os argumentos (em JSON) de uma linha do substituto: membro "arg1" "arg2" ...
        public static List<string> Args(string line)
        {
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(line.Substring(line.IndexOf(' ') + 1)), new JsonReaderOptions { AllowMultipleValues = true });
            var args = new List<string>();
            while (reader.Read()) args.Add(reader.GetString());
            return args;
        }

        // Posta uma mensagem da página e devolve a resposta {id, value} ou {id, error}
        public JsonNode Call(string message)
        {
            Send(message);
            return Answer();
        }

        public JsonNode Answer()
        {
            return JsonNode.Parse(Args(WaitFor("PostWebMessageAsJson "))[0]);
        }

        public void Send(string message)
        {
            process.StandardInput.WriteLine(message);
            process.StandardInput.Flush();
        }

        public int Exit()
        {
            if (!process.WaitForExit(30000)) throw new XunitException("O programa não terminou");
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
            Directory.Delete(Dir, true);
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
