// Substituto do controle WebView2 para fora do Windows (o motor Edge e o WebView2Loader.dll só existem no Windows).
// Não é um navegador: mostra o texto do documento carregado e conversa pelo console (ver CoreWebView2.cs).
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        private readonly TaskCompletionSource<bool> handleReady = new TaskCompletionSource<bool>();

        public WebView2()
        {
            Controls.Add(page);
        }

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Como no WebView2, o CoreWebView2 só fica pronto depois que a janela do controle existe
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            await handleReady.Task;
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.NavigateToString(htmlContent);
        }

        internal void ShowDocument(string text)
        {
            page.Text = text;
        }

        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            handleReady.TrySetResult(true);
        }

        public void BeginInit() { }
        public void EndInit() { }
    }
}
