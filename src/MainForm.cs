/*
 * Hosts a web single-page app in a WebView2 control that fills a WinForms window, and connects
 * that page to native actions. The constructor sets the dev and mock flags from the command line,
 * loads the API settings and then starts WebView2 setup. That setup injects a preload script
 * defining window.electronAPI before any page script runs. Each electronAPI call posts a JSON
 * message with an action and a numeric id. WebView_WebMessageReceived dispatches on the action and
 * answers through SendSuccessResponse or SendErrorResponse with the same id, which the preload
 * script uses to settle the matching promise. In production, a failed navigation is replaced by an
 * offline page whose retry button returns to the stored renderer address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NossoControle
{
    public class MainForm : Form
    {
        /// <summary>
        /// Returned by getVersion and appended to the production renderer address as the v query
        /// parameter, so a new version gets a different address.
        /// </summary>
        private const string AppVersion = "1.4.3.5";
        /// <summary>
        /// Decides whether the local renderer folder is used, whether .env.development is read,
        /// whether DevTools opens and whether the offline page is skipped.
        /// </summary>
        private bool isDev;
        /// <summary>
        /// Set only by --mock, which also sets isDev, so mock mode is always a dev mode; the page
        /// learns of it through getConfig.
        /// </summary>
        private bool isMock;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created in InitializeComponent, but its CoreWebView2 exists only after
        /// EnsureCoreWebView2Async completes, and every handler and response method depends on it.
        /// </summary>
        private WebView2 webView;

        // URLs e chaves de API carregados do .env.development em modo dev
        private string ApiUrl = "http://localhost/meu_controle_api";
        /// <summary>
        /// Both values are sent to the page by getConfig; the host of ApiUrl also limits where
        /// downloadAndInstall may fetch from.
        /// </summary>
        private string ApiKey = "";

        // URL do renderer de produção, para onde volta o botão "Tentar novamente" da página sem conexão
        private string rendererUrl;

        public MainForm()
        {
            // Must run first because it creates webView, which InitializeWebViewAsync uses.
            InitializeComponent();
            
            // Modo de desenvolvimento se passar a flag --dev ou --mock no argumento de execução ou se o executável estiver sendo depurado
            isDev = Environment.CommandLine.Contains("--dev") || Environment.CommandLine.Contains("--mock") || System.Diagnostics.Debugger.IsAttached;
            // Contains matches the flag as a substring anywhere in the full command line, not only
            // as a separate argument.
            isMock = Environment.CommandLine.Contains("--mock");
            
            // Configurações da janela principal
            this.Width = 1280;
            this.Height = 800;
            // Keeps the window from shrinking below 1024x640 when the user resizes it.
            this.MinimumSize = new System.Drawing.Size(1024, 640);
            this.Text = "Nosso Controle";
            this.StartPosition = FormStartPosition.CenterScreen;

            // Carregar o ícone da aplicação do arquivo app.ico ao lado do executável
            try
            {
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                // A missing icon file leaves the default form icon; a file that fails to load is
                // only logged.
                if (File.Exists(icoPath))
                {
                    this.Icon = new System.Drawing.Icon(icoPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao carregar o ícone: " + ex.Message);
            }

            // Must follow the flag assignments because LoadEnvironmentVariables branches on isDev.
            LoadEnvironmentVariables();
            // This is async void, so the constructor returns before WebView2 is ready and the form
            // shows an empty view until navigation starts.
            InitializeWebViewAsync();
        }

        /// <summary>
        /// In production the values are fixed and no file is read. In dev, the method looks for
        /// .env.development next to the executable, then two folders up, and parses KEY=VALUE
        /// lines. Only API_URL and API_KEY are used, and any other keys are ignored. If no file is
        /// found, the field initializers stay in effect.
        /// </summary>
        private void LoadEnvironmentVariables()
        {
            if (!isDev)
            {
                // Produção — hardcoded, sem depender de arquivo externo
                ApiUrl = "https://meu-controle.example/api/v1";
                ApiKey = "YOUR_API_KEY";
                return;
            }

            string envPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env.development");
            
            // Se rodando de dentro da pasta bin/, procurar na raiz do projeto (dois níveis acima)
            if (!File.Exists(envPath))
            {
                // From a base directory such as bin/Debug/, two levels up reaches the project
                // root.
                string projectEnvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".env.development");
                if (File.Exists(projectEnvPath))
                {
                    envPath = projectEnvPath;
                }
            }

            // If neither path exists, the method reads nothing and leaves the defaults unchanged.
            if (File.Exists(envPath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(envPath);
                    foreach (var line in lines)
                    {
                        string trimmed = line.Trim();
                        // Blank lines and lines starting with # are treated as comments.
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#")) continue;

                        int eqIndex = trimmed.IndexOf('=');
                        // Requiring an index above zero skips lines without '=' (index -1) and
                        // lines that start with '=' (an empty key).
                        if (eqIndex > 0)
                        {
                            string key = trimmed.Substring(0, eqIndex).Trim();
                            // The value is everything after the first '=', so it may contain more
                            // '=' characters; for example, "API_KEY = a=b" gives key API_KEY and
                            // value "a=b". Quotes are not stripped.
                            string val = trimmed.Substring(eqIndex + 1).Trim();
                            
                            // A key that appears more than once takes the value of its last line.
                            if (key == "API_URL") ApiUrl = val;
                            if (key == "API_KEY") ApiKey = val;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erro ao carregar arquivo de ambiente: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Because no caller awaits this async void method, every failure must be caught here. The
        /// order matters: the environment is created, the core is ensured, the handlers are
        /// attached and the preload script is registered before the first Navigate, so the script
        /// is present on the first document.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
                // Configurar ambiente de execução do WebView2
                var env = await CoreWebView2Environment.CreateAsync();
                // After this await, webView.CoreWebView2 is non-null and the event subscriptions
                // below become possible.
                await webView.EnsureCoreWebView2Async(env);

                // Registrar Message Handler para comunicação
                webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
                // Drives the offline page in production.
                webView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;

                // Script de preload: Cria window.electronAPI usando Promise-based messaging
                string preloadScript = @"
                (function() {
                    const pendingPromises = new Map();
                    let nextId = 1;

                    window.chrome.webview.addEventListener('message', event => {
                        const data = event.data;
                        if (data && data.id && pendingPromises.has(data.id)) {
                            const { resolveFn, rejectFn } = pendingPromises.get(data.id);
                            pendingPromises.delete(data.id);
                            if (data.error) rejectFn(new Error(data.error));
                            else resolveFn(data.value);
                        }
                    });

                    window.electronAPI = {
                        getVersion: function() {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'getVersion', id: id });
                            });
                        },
                        getConfig: function() {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'getConfig', id: id });
                            });
                        },
                        openExternal: function(url) {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'openExternal', url: url, id: id });
                            });
                        },
                        launchClickOnce: function(url) {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'launchClickOnce', url: url, id: id });
                            });
                        },
                        minimize: function() {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'minimize', id: id });
                            });
                        },
                        quit: function() {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'quit', id: id });
                            });
                        },
                        exportPDF: function(html) {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'exportPDF', html: html, id: id });
                            });
                        },
                        downloadAndInstall: function(url) {
                            return new Promise((resolve, reject) => {
                                const id = nextId++;
                                pendingPromises.set(id, { resolveFn: resolve, rejectFn: reject });
                                window.chrome.webview.postMessage({ action: 'downloadAndInstall', url: url, id: id });
                            });
                        }
                    };
                })();";

                // The registered script keeps a map from id to resolve and reject functions. Its
                // counter starts at 1, so an id is never 0, which the C# handler treats as absent.
                // A reply whose id is unknown is ignored. A reply with an error field rejects the
                // promise, and any other reply resolves it with value.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(preloadScript);

                // Carregar o renderer (SPA) fixo do VPS se em produção, local se em dev
                if (isDev)
                {
                    // The dev renderer folder is taken from next to the executable, or else from
                    // two levels up. If neither exists, the first path is still mapped and the
                    // page fails to load.
                    string rendererDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renderer");
                    if (!Directory.Exists(rendererDir))
                    {
                        string fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "renderer");
                        if (Directory.Exists(fallback))
                        {
                            rendererDir = fallback;
                        }
                    }

                    // Serves the folder under a virtual http host, so the page loads over http
                    // rather than file paths.
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping("nosso-controle.local", rendererDir, CoreWebView2HostResourceAccessKind.Allow);
                    webView.CoreWebView2.OpenDevToolsWindow();
                    // The host name here must match the one mapped above.
                    webView.CoreWebView2.Navigate("http://nosso-controle.local/index.html");
                }
                else
                {
                    // Carrega o renderer fixo do VPS com cache-busting via parâmetros na URL
                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The t parameter holds Unix seconds at launch, so each start requests a
                    // distinct address. rendererUrl is set only in this branch, which is fine
                    // because the offline page that reads it appears only outside dev.
                    rendererUrl = $"https://meu-controle.example/app?v={AppVersion}&t={timestamp}";
                    webView.CoreWebView2.Navigate(rendererUrl);
                }
            }
            catch (Exception ex)
            {
                // On failure the window stays open with an empty WebView2.
                MessageBox.Show("Erro ao inicializar o motor WebView2: " + ex.Message, "Erro de Inicialização", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Expects JSON from the preload script with an action string and a numeric id. A message
        /// with no action, or with a missing or zero id, is dropped without a reply because there
        /// is no id to answer. Exceptions thrown after the id is read are returned to the page as
        /// errors.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            int id = 0;
            try
            {
                var msg = JObject.Parse(e.WebMessageAsJson);
                string action = msg["action"]?.ToString();
                // The int cast throws on a non-numeric id; id is then still 0, so the catch logs
                // the error without replying.
                id = msg["id"] != null ? (int)msg["id"] : 0;

                if (string.IsNullOrEmpty(action) || id == 0) return;

                switch (action)
                {
                    case "getVersion":
                        SendSuccessResponse(id, AppVersion);
                        break;

                    case "getConfig":
                        // The anonymous object is serialized with the property names apiUrl,
                        // apiKey, isDev and isMock, which the page reads from the resolved value.
                        var config = new { apiUrl = ApiUrl, apiKey = ApiKey, isDev = isDev, isMock = isMock };
                        SendSuccessResponse(id, config);
                        break;

                    case "openExternal":
                        string extUrl = msg["url"]?.ToString();
                        Uri extUri;
                        // Only absolute http or https addresses pass; anything else, such as a
                        // relative path or another scheme, gets the "URL inválida" error.
                        if (!string.IsNullOrEmpty(extUrl)
                            && Uri.TryCreate(extUrl, UriKind.Absolute, out extUri)
                            && (extUri.Scheme == Uri.UriSchemeHttp || extUri.Scheme == Uri.UriSchemeHttps))
                        {
                            // With UseShellExecute, the normalized address opens in the system's
                            // default handler for web links.
                            Process.Start(new ProcessStartInfo { FileName = extUri.AbsoluteUri, UseShellExecute = true });
                            SendSuccessResponse(id, true);
                        }
                        else SendErrorResponse(id, "URL inválida");
                        break;

                    case "launchClickOnce":
                        string clickOnceUrl = msg["url"]?.ToString();
                        Uri clickOnceUri;
                        if (!string.IsNullOrEmpty(clickOnceUrl)
                            && Uri.TryCreate(clickOnceUrl, UriKind.Absolute, out clickOnceUri)
                            && (clickOnceUri.Scheme == Uri.UriSchemeHttp || clickOnceUri.Scheme == Uri.UriSchemeHttps))
                        {
                            // Lançar através do rundll32.exe + dfshim.dll (comando nativo do ClickOnce)
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "rundll32.exe",
                                Arguments = $"dfshim.dll,ShOpenVerbApplication {clickOnceUri.AbsoluteUri}",
                                UseShellExecute = false
                            });
                            // Success means only that rundll32 was started, not that the ClickOnce
                            // application launched.
                            SendSuccessResponse(id, true);
                        }
                        else SendErrorResponse(id, "URL inválida");
                        break;

                    case "minimize":
                        // Invoke runs the change on the UI thread and waits for it, so the reply
                        // is sent after the window is minimized.
                        this.Invoke(new Action(() => { this.WindowState = FormWindowState.Minimized; }));
                        SendSuccessResponse(id, true);
                        break;

                    case "quit":
                        // No response is sent, because the application is exiting.
                        this.Invoke(new Action(() => { Application.Exit(); }));
                        break;

                    // Accepts only an address whose host equals the host of ApiUrl. If ApiUrl is
                    // not an absolute URI, new Uri throws and the catch sends the exception
                    // message as the error.
                    case "downloadAndInstall":
                        string downloadUrl = msg["url"]?.ToString();
                        Uri downloadUri;
                        // O instalador só é baixado do mesmo servidor da API
                        if (!string.IsNullOrEmpty(downloadUrl)
                            && Uri.TryCreate(downloadUrl, UriKind.Absolute, out downloadUri)
                            && downloadUri.Host == new Uri(ApiUrl).Host)
                        {
                            // DownloadAndInstall is async void, so this case ends at once and the
                            // reply comes later from that method.
                            DownloadAndInstall(id, downloadUrl);
                        }
                        else SendErrorResponse(id, "URL do instalador inválida");
                        break;

                    case "exportPDF":
                        string htmlContent = msg["html"]?.ToString();
                        // A null or empty html field is refused before any temp file is written.
                        if (!string.IsNullOrEmpty(htmlContent))
                        {
                            ExportPDF(id, htmlContent);
                        }
                        else SendErrorResponse(id, "Conteúdo HTML vazio");
                        break;

                    default:
                        // Unknown actions still get a reply, so the page's promise rejects instead
                        // of waiting.
                        SendErrorResponse(id, "Ação desconhecida ou não suportada: " + action);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao processar mensagem web: " + ex.Message);
                // Replies only if the id was already read; otherwise the error is just logged.
                if (id != 0) SendErrorResponse(id, ex.Message);
            }
        }

        private void SendSuccessResponse(int id, object value)
        {
            var response = new { id = id, value = value };
            string jsonResponse = JsonConvert.SerializeObject(response);
            webView.CoreWebView2.PostWebMessageAsJson(jsonResponse);
        }

        /// <summary>
        /// An error reply has no value field; the preload script rejects the matching promise with
        /// new Error(error).
        /// </summary>
        private void SendErrorResponse(int id, string error)
        {
            var response = new { id = id, error = error };
            string jsonResponse = JsonConvert.SerializeObject(response);
            webView.CoreWebView2.PostWebMessageAsJson(jsonResponse);
        }

        /// <summary>
        /// Writes the HTML to a temp .html file and opens it with the system's default handler for
        /// that file type. It replies with success as soon as the handler process starts, then
        /// deletes the file in the background after 60 seconds.
        /// </summary>
        private void ExportPDF(int id, string htmlContent)
        {
            try
            {
                // The millisecond timestamp in the name keeps repeated exports from overwriting
                // each other.
                string tempFile = Path.Combine(Path.GetTempPath(), $"nosso-controle-ata-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.html");
                File.WriteAllText(tempFile, htmlContent, Encoding.UTF8);

                Process.Start(new ProcessStartInfo
                {
                    FileName = tempFile,
                    UseShellExecute = true
                });

                // Deleta o arquivo temporário 1 minuto depois
                Task.Delay(60000).ContinueWith(t =>
                {
                    // Deletion errors, such as a file still held open by the viewer, are ignored.
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                });

                SendSuccessResponse(id, new { success = true });
            }
            catch (Exception ex)
            {
                SendErrorResponse(id, ex.Message);
            }
        }

        /// <summary>
        /// Sends installer-progress events to the page while downloading to a fixed temp path,
        /// which each run overwrites. It then replies with success, waits 800 ms, starts the
        /// installer, waits 1.5 s and exits the application. Any failure before the reply becomes
        /// an error reply with the exception message.
        /// </summary>
        private async void DownloadAndInstall(int id, string url)
        {
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(), "NossoControleSetup.exe");

                // 1. Envia um evento de progresso início (0%) para o React notificar o usuário
                await webView.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('installer-progress', { detail: { pct: 0 } }))");

                // 2. Baixa o arquivo em segundo plano usando WebClient
                using (var client = new System.Net.WebClient())
                {
                    // Eventos de progresso
                    client.DownloadProgressChanged += async (s, e) => {
                        // The percentage from WebClient, from 0 to 100, is put directly into the
                        // script; the doubled braces produce literal braces in the interpolated
                        // string.
                        await webView.CoreWebView2.ExecuteScriptAsync($"window.dispatchEvent(new CustomEvent('installer-progress', {{ detail: {{ pct: {e.ProgressPercentage} }} }}))");
                    };

                    // After this await, execution resumes on the form's synchronization context,
                    // so the later WebView2 calls stay on the UI thread.
                    await client.DownloadFileTaskAsync(new Uri(url), tempPath);
                }

                // 3. Sucesso no download! Avisar o JavaScript como concluído
                SendSuccessResponse(id, new { success = true, message = "Download concluído. Iniciando instalação..." });

                // 4. Aguarda um instante para o usuário ver 100% de barra preenchida e feedback positivo
                await Task.Delay(800);

                // 5. Rodar o instalador
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                });

                // 6. Fecha o app automaticamente para evitar sobreposição dos instaladores
                await Task.Delay(1500);
                // Exits only after the installer has been started, leaving 1.5 s for it to appear.
                this.Invoke(new Action(() => { Application.Exit(); }));
            }
            catch (Exception ex)
            {
                SendErrorResponse(id, "Erro ao baixar instalador: " + ex.Message);
            }
        }

        /// <summary>
        /// Only failed production navigations are handled; in dev a failure leaves the WebView2
        /// error page in place. The retry button reuses rendererUrl, so it reloads the address with
        /// the timestamp from launch.
        /// </summary>
        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess && !isDev)
            {
                // Se em produção falhar ao conectar no VPS, exibe uma página amigável
                string errorHtml = @"
                <!DOCTYPE html><html><head><meta charset=""UTF-8"">
                <style>
                  *{margin:0;box-sizing:border-box}
                  body{font-family:'Segoe UI',sans-serif;display:flex;align-items:center;justify-content:center;
                       height:100vh;background:#0f1623;color:#fff;flex-direction:column;gap:12px;}
                  h2{font-size:18px;font-weight:700;}
                  p{font-size:13px;color:#8899aa;text-align:center;max-width:320px;line-height:1.6;}
                  button{margin-top:12px;padding:10px 28px;background:#4b7bec;color:#fff;border:none;
                         border-radius:8px;cursor:pointer;font-size:14px;font-weight:600;}
                  button:hover{background:#3867d6;}
                </style></head><body>
                  <div style=""font-size:36px;"">⚡</div>
                  <h2>Sem conexão com o servidor</h2>
                  <p>Verifique sua conexão com a internet e tente novamente.</p>
                  <button onclick=""location.href='" + rendererUrl + @"'"">Tentar novamente</button>
                </body></html>";
                // Replaces the failed page with inline HTML and needs no network.
                webView.NavigateToString(errorHtml);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base Dispose still runs even when components is null.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds webView docked to fill the form. Its background color (15, 22, 35) equals
        /// #0f1623, the offline page's background, so the area before a page paints matches that
        /// page. The BeginInit and EndInit calls bracket the property setup.
        /// </summary>
        private void InitializeComponent()
        {
            this.webView = new WebView2();
            ((System.ComponentModel.ISupportInitialize)this.webView).BeginInit();
            this.SuspendLayout();
            // 
            // webView
            // 
            this.webView.AllowExternalDrop = true;
            this.webView.CreationProperties = null;
            this.webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(15, 22, 35);
            this.webView.Dock = DockStyle.Fill;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(1264, 761);
            this.webView.TabIndex = 0;
            this.webView.ZoomFactor = 1D;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1264, 761);
            this.Controls.Add(this.webView);
            this.Name = "MainForm";
            this.Text = "Nosso Controle";
            ((System.ComponentModel.ISupportInitialize)this.webView).EndInit();
            this.ResumeLayout(false);
        }
    }
}
