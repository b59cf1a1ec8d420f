/*
 * Hosts the web app inside a WinForms window through a WebView2 control and links it to the local
 * Motor. When the form is shown, Iniciar builds the WebView2 environment with its profile folder
 * under rutas.Datos and chooses the first page from marker files in that folder. Event handlers
 * keep the app's own links inside the control and send other links to the system browser. They
 * replace connection failures with an offline page and answer export requests from the import page
 * with the data encoded as base64. The cerrando flag, set when closing starts, keeps error
 * handlers from navigating or reloading during shutdown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RenlaRa
{
    // La ventana del programa: muestra la página de elvelia.com/contable/app (siempre la
    // última versión). Si la conexión falla al cargar, enseña un aviso de "Sin internet".
    // También hace de puente entre la página y el motor que guarda en este equipo, y se
    // encarga de pasar los datos cuando se suben a la cuenta nueva.
    internal sealed class Ventana : Form
    {
        private readonly Rutas rutas;
        private readonly Motor motor;
        private readonly Label aviso;
        private WebView2 vista;
        /// <summary>
        /// Read by NavigationCompleted and ProcessFailed, so a window that is already closing is
        /// not sent to the offline page or reloaded.
        /// </summary>
        private bool cerrando;
        /// <summary>
        /// Makes an export message that arrives while an earlier export is still awaiting get
        /// ignored. It is reset in a finally block, so a failed export does not block later ones.
        /// </summary>
        private bool exportando;

        /// <summary>
        /// Loaded with NavigateToString, so it counts as a data: page for EsPropia. Its retry link
        /// points inside the app's own path, so clicking it stays in the control.
        /// </summary>
        private const string SinInternet =
            "<!doctype html><html lang=\"es\"><meta charset=\"utf-8\"><title>Sin internet</title>"
          + "<body style=\"font-family:Segoe UI,sans-serif;background:#FAF9F5;color:#141413;display:grid;place-items:center;height:100vh;margin:0\">"
          + "<div style=\"max-width:460px;text-align:center;padding:0 16px\"><h1 style=\"font-size:26px\">Sin internet</h1>"
          + "<p style=\"font-size:17px;line-height:1.5\">La primera vez, el programa necesita internet para entrar a tu cuenta. "
          + "Después puedes seguir vendiendo sin conexión: lo anotado se envía solo cuando vuelve.</p>"
          + "<p><a href=\"https://elvelia.com/contable/app\" style=\"display:inline-block;padding:12px 22px;background:#1B5FAD;color:#fff;border-radius:8px;text-decoration:none;font-size:17px\">Volver a intentar</a></p>"
          + "</div></body></html>";

        public Ventana(Rutas rutas)
        {
            this.rutas = rutas;
            // The window owns this Motor and disposes it in FormClosed.
            this.motor = new Motor(rutas);

            Text = "Elvelia Libreta";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.FromArgb(250, 249, 245);
            MinimumSize = new Size(1000, 640);
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            // The window opens maximized. The 1280x800 size and the centering only apply when the
            // user restores it.
            WindowState = FormWindowState.Maximized;

            // A placeholder that fills the window until the first navigation completes. After that
            // it is hidden behind the web view.
            aviso = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 15),
                ForeColor = Color.FromArgb(20, 20, 19),
                Text = "Abriendo Elvelia Libreta…",
            };
            Controls.Add(aviso);

            // Iniciar catches its own exceptions, so this async handler does not let errors
            // escape.
            Shown += async (s, e) => await Iniciar();
            FormClosing += (s, e) => cerrando = true;
            FormClosed += (s, e) => { try { vista?.Dispose(); } catch { } motor.Dispose(); };
        }

        private async Task Iniciar()
        {
            try
            {
                await CrearVista();
                var avisoSubir = Path.Combine(rutas.Datos, "aviso-traer-datos.txt");
                // The import page opens only with local data, no upload marker and no notice
                // marker. Example: the first start with local data goes to the import page and
                // writes the notice marker. The next start goes to the main page even if no upload
                // happened.
                bool falta = motor.HayDatosLocales
                    && !File.Exists(Path.Combine(rutas.Datos, "subido-a-la-nube.txt"))
                    && !File.Exists(avisoSubir);
                if (falta)
                {
                    // If this write fails, the import page is chosen again on the next start.
                    try { File.WriteAllText(avisoSubir, DateTime.Now.ToString("s")); } catch { }
                }
                vista.CoreWebView2.Navigate("https://elvelia.com/contable" + (falta ? "/app/traer-datos" : "/app"));
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Fallar("A este Windows le falta un componente de Microsoft (Edge WebView2) que el programa necesita para mostrarse.\n\n"
                     + "Solución: actualiza Windows (Configuración → Windows Update) o instala «WebView2 Runtime» desde la página de Microsoft, y vuelve a abrir el programa.");
            }
            catch (Exception ex)
            {
                rutas.Anotar("no inició: " + ex);
                // InvalidOperationException messages are shown as they are. Any other error gets a
                // generic text with the detail appended, and every error is logged first.
                Fallar(ex is InvalidOperationException ? ex.Message : "El programa no pudo iniciar.\n\nDetalle: " + ex.Message);
            }
        }

        private void Fallar(string mensaje)
        {
            MessageBox.Show(this, mensaje, "Elvelia Libreta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }

        private async Task CrearVista()
        {
            // A null browser folder means the installed WebView2 runtime is used. The user data
            // folder (cookies, storage, session) is kept inside the program's data folder.
            var entorno = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(rutas.Datos, "webview"),
                new CoreWebView2EnvironmentOptions { Language = "es" });

            // Kept hidden until the first NavigationCompleted, which makes it visible.
            vista = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = BackColor,
                Visible = false, // se muestra hasta que carga, para no ver nada en blanco
            };
            Controls.Add(vista);
            // CoreWebView2 is only available after this await. A missing runtime raises
            // WebView2RuntimeNotFoundException here, and Iniciar catches it.
            await vista.EnsureCoreWebView2Async(entorno);

            var web = vista.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.IsPasswordAutosaveEnabled = false;
            web.Settings.IsGeneralAutofillEnabled = false;
            // Ctrl+F y demás atajos del navegador siguen andando a propósito.
            web.Settings.AreBrowserAcceleratorKeysEnabled = true;
            web.Settings.IsSwipeNavigationEnabled = false;

            // La página no puede leer los datos de este equipo; el programa sí. Aquí se reciben los
            // avisos de la página para subir los datos a la nube, se anotan, y se manda de regreso
            // lo que toca.
            web.WebMessageReceived += async (s, e) =>
            {
                // Only messages whose source is the import page are handled. Messages from any
                // other page are dropped without a reply.
                if (!(e.Source ?? "").StartsWith("https://elvelia.com/contable/app/traer-datos", StringComparison.OrdinalIgnoreCase)) return;
                var mensaje = e.WebMessageAsJson ?? "";
                // The message type is found by substring search on the raw JSON. This only matches
                // the exact spelling with no spaces around the colon.
                if (mensaje.Contains("\"tipo\":\"subidos\""))
                {
                    // This marker makes later starts skip the import page.
                    try { File.WriteAllText(Path.Combine(rutas.Datos, "subido-a-la-nube.txt"), DateTime.Now.ToString("s")); } catch { }
                    rutas.Anotar("datos subidos a la nube");
                    return;
                }
                if (!mensaje.Contains("\"tipo\":\"exportar\"") || exportando) return;
                exportando = true;
                try
                {
                    if (!motor.HayDatosLocales)
                        throw new InvalidOperationException("En esta computadora no hay datos de una versión anterior para subir.");
                    // The export runs off the UI thread. The file is then read fully into memory,
                    // encoded, deleted and posted back. Base64 grows the size by a third: every 3
                    // bytes become 4 characters.
                    var archivo = await Task.Run(() => motor.ExportarParaNube());
                    var base64 = Convert.ToBase64String(File.ReadAllBytes(archivo));
                    try { File.Delete(archivo); } catch { }
                    web.PostWebMessageAsJson("{\"tipo\":\"datos\",\"base64\":\"" + base64 + "\"}");
                }
                catch (Exception ex)
                {
                    rutas.Anotar("exportar para la nube: " + ex);
                    // Backslashes are escaped first, then quotes, and CR/LF become spaces, so the
                    // text stays a valid JSON string literal. Example: a"b becomes a\"b. If
                    // backslashes were escaped after quotes, the added backslash would be doubled.
                    var texto = (ex is InvalidOperationException ? ex.Message : "No se pudieron preparar tus datos.")
                        .Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
                    web.PostWebMessageAsJson("{\"tipo\":\"error\",\"mensaje\":\"" + texto + "\"}");
                }
                finally
                {
                    exportando = false;
                }
            };

            // Los enlaces a elvelia.com/contable se quedan en el programa (venta, albaranes,
            // copia de seguridad…). Todo lo demás se abre en el navegador del equipo.
            web.NavigationStarting += (s, e) =>
            {
                // Own addresses load normally. Any other address is cancelled and handed to
                // AbrirFuera.
                if (EsPropia(e.Uri)) return;
                e.Cancel = true;
                AbrirFuera(e.Uri);
            };
            web.NewWindowRequested += (s, e) =>
            {
                // Setting Handled stops a new popup window from opening. Own addresses load in the
                // same view instead.
                e.Handled = true;
                if (EsPropia(e.Uri)) web.Navigate(e.Uri);
                else AbrirFuera(e.Uri);
            };
            web.DocumentTitleChanged += (s, e) =>
            {
                var t = web.DocumentTitle ?? "";
                // Empty titles, and titles that are just a URL, fall back to the product name.
                Text = t.Length == 0 || t.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? "Elvelia Libreta" : t;
            };

            // En cuanto termina la primera carga se muestra la vista. Si no se pudo llegar al
            // servidor por falta de conexión, se enseña el aviso de "Sin internet".
            web.NavigationCompleted += (s, e) =>
            {
                // Runs on the first completion, whether it succeeded or failed, so the placeholder
                // never stays up after a failed first load.
                if (!vista.Visible)
                {
                    vista.Visible = true;
                    vista.BringToFront();
                    aviso.Visible = false;
                }
                if (e.IsSuccess || cerrando) return;
                var error = e.WebErrorStatus;
                if (error == CoreWebView2WebErrorStatus.CannotConnect
                    || error == CoreWebView2WebErrorStatus.Disconnected
                    || error == CoreWebView2WebErrorStatus.HostNameNotResolved
                    || error == CoreWebView2WebErrorStatus.ConnectionAborted
                    || error == CoreWebView2WebErrorStatus.ConnectionReset
                    || error == CoreWebView2WebErrorStatus.Timeout)
                {
                    // Only connection-type statuses show the offline page. Any other error leaves
                    // the view showing whatever it loaded.
                    web.NavigateToString(SinInternet);
                }
            };
            web.ProcessFailed += (s, e) =>
            {
                rutas.Anotar("la vista falló: " + e.ProcessFailedKind);
                // Only a renderer exit triggers a reload. Other process failures are just logged.
                if (cerrando || e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited) return;
                try { web.Reload(); } catch { }
            };
        }

        /// <summary>
        /// Accepts anything under the app's own path and its bare root without a trailing slash. It
        /// also accepts about: and data: pages, which include the offline page, and blob URLs from
        /// the site.
        /// </summary>
        private static bool EsPropia(string uri) =>
            uri != null && (uri.StartsWith("https://elvelia.com/contable/", StringComparison.OrdinalIgnoreCase)
                         || uri.Equals("https://elvelia.com/contable", StringComparison.OrdinalIgnoreCase)
                         || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                         || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                         || uri.StartsWith("blob:https://elvelia.com/", StringComparison.OrdinalIgnoreCase));

        private void AbrirFuera(string uri)
        {
            // Solo lo que es una página de la web: nada de ejecutables ni rutas locales.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var destino)
                || (destino.Scheme != Uri.UriSchemeHttps && destino.Scheme != Uri.UriSchemeHttp))
            {
                return;
            }
            try
            {
                // With UseShellExecute the address goes to the system's default browser.
                // AbsoluteUri passes the normalized form.
                Process.Start(new ProcessStartInfo(destino.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure is only logged, with no dialog shown to the user.
                rutas.Anotar("no se pudo abrir el enlace: " + ex.Message);
            }
        }
    }
}
