// Substituto do Microsoft.Web.WebView2.Core para fora do Windows: não é um navegador nem roda scripts.
// O lado da página é o console:
// - cada linha lida da entrada padrão é uma mensagem que a página posta (o JSON que window.chrome.webview.postMessage envia),
//   entregue em WebMessageReceived na thread da interface, como no WebView2;
// - cada chamada que o programa faz é escrita numa linha da saída padrão: o nome do membro e cada argumento em JSON,
//   separados por espaços, ex.: PostWebMessageAsJson "{\"id\":1,\"value\":\"1.4.3.5\"}".
// Navigate carrega de verdade: da pasta mapeada por SetVirtualHostNameToFolderMapping, ou pela rede nos outros endereços.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2CreationProperties { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync()
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Thread pageReader;
        private int scriptCount;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
            // O console é o canal da página: JSON, sempre em UTF-8, seja qual for o idioma do sistema
            Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Write(nameof(AddScriptToExecuteOnDocumentCreatedAsync), javaScript);
            return Task.FromResult((++scriptCount).ToString());
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            Write(nameof(SetVirtualHostNameToFolderMapping), hostName, folderPath, accessKind);
            hostFolders[hostName] = folderPath;
        }

        public void OpenDevToolsWindow()
        {
            Write(nameof(OpenDevToolsWindow));
        }

        public void Navigate(string uri)
        {
            Write(nameof(Navigate), uri);
            var address = new Uri(uri);
            Task.Run(() => Complete(Load(address)));
        }

        public void NavigateToString(string htmlContent)
        {
            Write(nameof(NavigateToString), htmlContent);
            Task.Run(() => Complete(htmlContent));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Write(nameof(PostWebMessageAsJson), webMessageAsJson);
        }

        // Nenhum script roda aqui: o resultado é o de um script sem valor
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Write(nameof(ExecuteScriptAsync), javaScript);
            return Task.FromResult("null");
        }

        // Devolve o documento, ou null quando ele não pôde ser obtido
        private string Load(Uri address)
        {
            try
            {
                string folder;
                if (hostFolders.TryGetValue(address.Host, out folder))
                {
                    return File.ReadAllText(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));
                }
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    return client.DownloadString(address);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Falha ao carregar " + address + ": " + ex.Message);
                return null;
            }
        }

        // A navegação termina na thread da interface; daí em diante a página pode postar mensagens
        private void Complete(string document)
        {
            control.BeginInvoke(new Action(() =>
            {
                if (document != null) control.ShowDocument(document);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = document != null });
                if (pageReader == null)
                {
                    pageReader = new Thread(ReadPageMessages) { IsBackground = true };
                    pageReader.Start();
                }
            }));
        }

        private void ReadPageMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var args = new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = line };
                try
                {
                    control.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, args)));
                }
                catch (InvalidOperationException)
                {
                    return; // a janela já foi fechada
                }
            }
        }

        private static void Write(string member, params object[] args)
        {
            Console.WriteLine(string.Join(" ", new[] { member }.Concat(args.Select(a => JsonConvert.SerializeObject(a, new StringEnumConverter())))));
        }
    }
}
