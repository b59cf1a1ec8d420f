using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenlaRa.Instalador
{
    /// <summary>
    /// Instalador de Elvelia Libreta para Windows: un único .exe.
    /// Copia el programa (que ya viene compilado y listo) a
    /// %LOCALAPPDATA%\Programs y crea los accesos y la entrada de desinstalación.
    /// NO borra la base de datos, la configuración ni los archivos de los
    /// clientes. No requiere administrador.
    /// </summary>
    static class Instalador
    {
        const string Nombre = "Elvelia Libreta";
        const string NombreAnterior = "Elvelia Contable";
        const string ClaveRegistro = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenlaRa";

        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Antes de tocar nada: los sistemas viejos o de 32 bits no pueden
            // usar el programa de forma segura, así que se lo dice en claro.
            if (Environment.OSVersion.Version.Major < 10 || !Environment.Is64BitOperatingSystem)
            {
                MessageBox.Show(
                    "Elvelia Libreta necesita Windows 10 u 11 de 64 bits." + "\n\n" +
                    "Este equipo tiene una versión anterior de Windows" +
                    (Environment.Is64BitOperatingSystem ? "" : " o de 32 bits") +
                    ", que Microsoft ya no actualiza y en la que el programa no puede " +
                    "funcionar de forma segura." + "\n\n" +
                    "Si no puedes cambiar de equipo, usa Elvelia Libreta en línea desde el " +
                    "navegador: elvelia.com/contable",
                    "Instalar Elvelia Libreta",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            // El programa se muestra con un componente de Microsoft (Edge
            // WebView2). Si falta, se lo advierte de antemano en vez de
            // dejar un acceso directo en el escritorio que no abre.
            if (!TieneWebView2())
            {
                var aviso = MessageBox.Show(
                    "A este Windows le falta un componente gratuito de Microsoft que el " +
                    "programa necesita para mostrarse (Edge WebView2)." + "\n\n" +
                    "Pulsa «Sí» para abrir la página de Microsoft y descargarlo (elige " +
                    "«Evergreen Bootstrapper»). Después vuelve a abrir este instalador." + "\n\n" +
                    "Pulsa «No» para instalar de todos modos.",
                    "Instalar Elvelia Libreta",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                if (aviso == DialogResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "https://developer.microsoft.com/microsoft-edge/webview2/",
                            UseShellExecute = true
                        });
                    }
                    catch { }
                    // After the download page is opened, nothing is installed. The user is
                    // expected to run the installer again. "No" skips both returns and installs
                    // anyway.
                    return 0;
                }
                if (aviso == DialogResult.Cancel) return 0;
            }

            // Pensada para instalarse sobre el programa que el cliente ya
            // tiene: el instalador solo cambia los archivos del programa. Por
            // eso avisa cuál era y cuál es, y no deja volver a una versión
            // anterior.
            string destino = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "RenlaRa");
            bool instalado = File.Exists(Path.Combine(destino, "RenlaRa.exe"));
            string versionNueva = VersionDelPaquete();
            // If an earlier install was cut off mid-swap, the old version may exist only in the
            // ".prev" folder. Reading it there keeps the downgrade check working.
            // Reemplazo.Recuperar moves it back later.
            string versionActual = VersionInstalada(destino)
                                   ?? VersionInstalada(Reemplazo.CarpetaAnterior(destino));
            var comparacion = Versiones.Comparar(versionNueva, versionActual);

            // Comparar returns null when either version can't be read, and null < 0 is false. In
            // that case the install goes ahead, and the question shown is the update text rather
            // than the reinstall text.
            if (comparacion < 0)
            {
                MessageBox.Show(
                    "Ya tienes instalada la versión " + versionActual + " de " + Nombre +
                    ", que es más nueva que la de este instalador (" + versionNueva + ")." +
                    "\n\nNo se puede volver a una versión anterior: tu información ya está " +
                    "preparada para la versión nueva." +
                    "\n\nNo se cambió nada. Si necesitas ayuda, escríbenos por WhatsApp.",
                    "Instalar Elvelia Libreta",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            string pregunta = instalado
                ? (comparacion == 0
                    ? "Ya tienes " + Nombre + " " + versionActual + " en este equipo, la misma versión de este " +
                      "instalador." + "\n\n" + "¿Instalarla de nuevo? Sirve para reparar el programa si algo no funciona." +
                      "\n\n" + "Tu información (ventas, compras, inventario) no se toca."
                    : "Ya tienes " + Nombre + " en este equipo." +
                      "\n\n" + "¿Actualizarlo a esta versión" +
                      (versionNueva != null ? " (" + versionNueva + ")" : "") + "?" + "\n\n" +
                      "Tu información (ventas, compras, inventario) no se toca.")
                : "Se va a instalar " + Nombre + " en este equipo." + "\n\n" +
                  "Funciona sin internet y no necesita permisos de administrador." +
                  "\n\n" + "¿Continuar?";

            if (MessageBox.Show(pregunta, "Instalar Elvelia Libreta",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;

            // Only instances started from this install folder block the install. Cancel exits with
            // code 0 and nothing changed.
            while (Abiertos(destino, "RenlaRa") > 0)
            {
                var r = MessageBox.Show(
                    Nombre + " está abierto." + "\n\n" +
                    "Ciérralo (guarda antes lo que estés haciendo) y pulsa «Reintentar».",
                    "Instalar Elvelia Libreta",
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                if (r != DialogResult.Retry) return 0;
            }

            using (var ventana = new Progreso(
                instalado ? "Actualizando " + Nombre + "…" : "Instalando " + Nombre + "…"))
            {
                Exception error = null;
                // The work runs on Shown so the progress window is already visible. Task.Run keeps
                // the UI thread free to animate the marquee. Any exception is stored instead of
                // thrown, because Application.Run only returns once the window closes, and the
                // error is reported after that.
                ventana.Shown += async (s, e) =>
                {
                    try
                    {
                        await Task.Run(() => Instalar(destino));
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    ventana.Close();
                };
                Application.Run(ventana);

                // Errors from Reemplazo are InvalidOperationException with a message already
                // written for the user, so error.Message is shown as is.
                if (error != null)
                {
                    MessageBox.Show(
                        "No se pudo " + (instalado ? "actualizar" : "instalar") + "." + "\n\n" + error.Message +
                        (instalado ? "\n\nTu información no se tocó." : "") +
                        "\n\n" + "Cierra " + Nombre + " si está abierto y vuelve a intentarlo.",
                        "Instalar Elvelia Libreta",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }

            MessageBox.Show(
                Nombre + " quedó instalado." + "\n\n" +
                "Lo encuentras en el escritorio y en el menú Inicio. Se abrirá ahora.",
                "Instalar Elvelia Libreta",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(destino, "RenlaRa.exe"),
                UseShellExecute = true,
                WorkingDirectory = destino
            });
            return 0;
        }

        /// <summary>Cuántos procesos con ese nombre están abiertos desde esta
        /// instalación, mirando que vengan de esa carpeta y no de otra
        /// instalación que el cliente pudiera tener.</summary>
        static int Abiertos(string carpeta, string nombre)
        {
            // The trailing backslash stops sibling folders such as "RenlaRa.new" or "RenlaRa2"
            // from matching the prefix. Processes whose MainModule can't be read are skipped, so
            // they are not counted as open.
            var raiz = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\";
            int n = 0;
            foreach (var p in Process.GetProcessesByName(nombre))
            {
                try { if (p.MainModule != null && p.MainModule.FileName.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) n++; }
                catch { }
            }
            return n;
        }

        static void Instalar(string destino)
        {
            // Si el programa está cerrado, nada de esta instalación debería
            // estar abierto: si queda un PHP de la instalación anterior y
            // tiene bloqueado php.exe, la copia nueva no se puede escribir. Se
            // lo cierra antes de empezar, pero solo si es de esta carpeta y
            // jamás con la app abierta.
            if (Abiertos(destino, "RenlaRa") == 0)
            {
                var raiz = Path.GetFullPath(destino).TrimEnd('\\') + "\\";
                foreach (var p in Process.GetProcessesByName("php"))
                {
                    try
                    {
                        if (p.MainModule != null
                            && p.MainModule.FileName.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                        {
                            p.Kill();
                            // This waits up to 8 seconds for the lock on php.exe to be released.
                            // The result is ignored, so if the file is still locked the error
                            // appears later, when the folder is moved.
                            p.WaitForExit(8000);
                        }
                    }
                    catch { }
                }
            }

            // Reemplazo.Instalar cambia los archivos del programa y avisa con
            // un mensaje claro si el sistema los tiene tomados.
            Reemplazo.Instalar(
                destino,
                d => Extraer(d),      // copiar al lado
                d => Revisar(d),      // ¿está completo?
                () => Registrar(destino));
        }

        /// <summary>Versión del programa que trae este instalador, leída del
        /// archivo version.txt del paquete. null si no se puede leer.</summary>
        static string VersionDelPaquete()
        {
            try
            {
                using (var zip = AbrirPaquete())
                {
                    var entrada = zip.GetEntry("version.txt");
                    if (entrada == null) return null;
                    using (var lector = new StreamReader(entrada.Open()))
                    {
                        // Surrounding whitespace and newlines in the file are ignored. An empty
                        // file is treated like a missing one.
                        var v = lector.ReadToEnd().Trim();
                        return v.Length > 0 ? v : null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Versión del programa que hay instalada en la carpeta: primero
        /// lo que dice version.txt y, si no está, la del ejecutable.</summary>
        static string VersionInstalada(string carpeta)
        {
            try
            {
                var archivo = Path.Combine(carpeta, "version.txt");
                if (File.Exists(archivo))
                {
                    var v = File.ReadAllText(archivo).Trim();
                    if (v.Length > 0) return v;
                }
                var exe = Path.Combine(carpeta, "RenlaRa.exe");
                if (File.Exists(exe))
                {
                    var v = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
                    // ProductVersion may carry build metadata after "+", so "1.14.1+build" becomes
                    // "1.14.1".
                    if (!string.IsNullOrWhiteSpace(v)) return v.Split('+')[0].Trim();
                }
            }
            catch { }
            return null;
        }

        static ZipArchive AbrirPaquete()
        {
            var asm = Assembly.GetExecutingAssembly();
            var stream = asm.GetManifestResourceStream("paquete.zip");
            if (stream == null)
                throw new InvalidOperationException(
                    "El instalador está dañado: vuelve a descargarlo.");
            // The caller owns the returned archive. Disposing it also closes the resource stream,
            // and each call opens a fresh one.
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }

        static void Extraer(string carpeta)
        {
            string raiz = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\";
            using (var zip = AbrirPaquete())
            {
                foreach (var entrada in zip.Entries)
                {
                    string ruta = Path.GetFullPath(Path.Combine(carpeta, entrada.FullName));
                    // Entries that resolve outside the target folder (for example a name with
                    // "..\") are skipped without any error. Revisar uses the same rule, so it does
                    // not demand those files either.
                    if (!ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) continue;
                    // Zip entry names that end in a slash are directories and have no data to
                    // extract.
                    if (entrada.FullName.EndsWith("/") || entrada.FullName.EndsWith("\\"))
                        Directory.CreateDirectory(ruta);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                        // Overwrite is on so that a repeated entry name does not throw. The folder
                        // was created empty by Reemplazo.
                        entrada.ExtractToFile(ruta, true);
                    }
                }
            }
        }

        // --- Comprobación del paquete ---

        /// <summary>Comprueba que la carpeta haya quedado completa.</summary>
        static void Revisar(string carpeta)
        {
            string raiz = Path.GetFullPath(carpeta).TrimEnd('\\') + "\\";
            using (var zip = AbrirPaquete())
            {
                foreach (var entrada in zip.Entries)
                {
                    if (entrada.FullName.EndsWith("/") || entrada.FullName.EndsWith("\\")) continue;
                    string ruta = Path.GetFullPath(Path.Combine(carpeta, entrada.FullName));
                    if (!ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) continue;

                    var info = new FileInfo(ruta);
                    // Compares the file size on disk with the uncompressed size recorded in the
                    // zip. A file removed or cut short after extraction fails here.
                    if (!info.Exists || info.Length != entrada.Length)
                        throw new InvalidOperationException(
                            "Los archivos del programa no se copiaron completos (puede que el " +
                            "antivirus haya quitado alguno)." + "\n\n" +
                            "Falta o está incompleto: " + entrada.FullName +
                            "\n\nNo se cambió nada.");
                }
            }

            // These files must exist even if the package does not list them. A package without
            // them counts as damaged, and the live folder has not been touched yet.
            foreach (var archivo in new[] {
                         "RenlaRa.exe", "version.txt", @"app\artisan", @"php\php.exe",
                         @"php\php.ini" })
            {
                if (!File.Exists(Path.Combine(carpeta, archivo)))
                    throw new InvalidOperationException(
                        "El instalador está dañado: vuelve a descargarlo." +
                        "\n\nNo se cambió nada.");
            }
        }

        // --- Registro en Windows (para poder desinstalar desde Configuración) ---

        static void Registrar(string destino)
        {
            string exe = Path.Combine(destino, "RenlaRa.exe");

            // Borra los accesos directos con el nombre anterior del programa.
            foreach (var anterior in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    NombreAnterior + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    NombreAnterior + ".lnk"),
            })
            {
                // Failure to delete an old shortcut is ignored. It must not abort the install and
                // trigger a rollback.
                try { if (File.Exists(anterior)) File.Delete(anterior); } catch { }
            }

            AccesoDirecto(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Nombre + ".lnk"), exe, destino);
            AccesoDirecto(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Nombre + ".lnk"), exe, destino);

            // Falls back to "1.0.0" if the executable has no ProductVersion. The "+" suffix is
            // removed before it is stored as DisplayVersion.
            string version = FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "1.0.0";
            // The key lives under HKCU, so no administrator rights are needed and the entry is per
            // user. CreateSubKey opens the key if it exists, so a reinstall overwrites the values.
            using (var clave = Registry.CurrentUser.CreateSubKey(ClaveRegistro))
            {
                clave.SetValue("DisplayName", Nombre);
                clave.SetValue("DisplayVersion", version.Split('+')[0]);
                clave.SetValue("Publisher", "Elvelia");
                clave.SetValue("DisplayIcon", exe);
                clave.SetValue("InstallLocation", destino);
                // Uninstall runs the installed program itself with the --desinstalar argument. The
                // path is quoted because it can contain spaces.
                clave.SetValue("UninstallString", "\"" + exe + "\" --desinstalar");
                clave.SetValue("URLInfoAbout", "https://elvelia.com");
                // These values hide the Modify and Repair options for this entry in Windows
                // settings.
                clave.SetValue("NoModify", 1, RegistryValueKind.DWord);
                clave.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        // --- WebView2 y accesos directos (sin librerías externas) ---

        /// <summary>¿Está instalado el componente que muestra el programa (Edge
        /// WebView2)? Se mira su registro a nivel de máquina y de usuario.
        /// Se comprueba antes de instalar porque el acceso directo se haría igual
        /// y luego el programa no abriría sin explicación.</summary>
        static bool TieneWebView2()
        {
            const string guid = @"{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            foreach (var ruta in new[]
            {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + guid,
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + guid
            })
            {
                foreach (var raiz in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    try
                    {
                        using (var k = raiz.OpenSubKey(ruta))
                        {
                            var v = k?.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return true;
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        static void AccesoDirecto(string acceso, string exe, string carpeta)
        {
            // The shortcut is made through the WScript.Shell COM object by late binding, so no
            // interop library has to be referenced. An existing .lnk with the same name is
            // overwritten.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic lnk = shell.CreateShortcut(acceso);
            lnk.TargetPath = exe;
            lnk.WorkingDirectory = carpeta;
            lnk.Description = "Elvelia Libreta: anota tus ventas y sabe cuánto ganas";
            // ",0" selects the first icon embedded in the executable.
            lnk.IconLocation = exe + ",0";
            lnk.Save();
        }
    }

    /// <summary>Ventanita sencilla de progreso mientras se instala.</summary>
    sealed class Progreso : Form
    {
        public Progreso(string texto)
        {
            this.Text = "Elvelia Libreta";
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With no control box the user can't close the window during the install. Only the
            // Shown handler closes it.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 110);
            BackColor = Color.FromArgb(250, 249, 245);

            Controls.Add(new Label
            {
                Text = texto,
                Font = new Font("Segoe UI", 11f),
                AutoSize = false,
                Bounds = new Rectangle(24, 22, 372, 26)
            });
            Controls.Add(new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Bounds = new Rectangle(24, 60, 372, 18)
            });
        }
    }
}
