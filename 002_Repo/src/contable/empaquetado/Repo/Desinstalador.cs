using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenlaRa
{
    // Lo que se lanza cuando la persona lo desinstala desde "Aplicaciones y
    // características".
    //
    // Cierra lo que siga abierto del programa, quita los accesos directos y la
    // entrada de desinstalación, y borra la carpeta del programa unos segundos
    // después de cerrarse. Los datos del negocio NUNCA se borran desde aquí:
    // siguen guardados en
    //     %LOCALAPPDATA%\RenlaRa
    // para que, si la persona reinstala, la información esté ahí de nuevo.
    internal static class Desinstalador
    {
        public const string ClaveRegistro =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenlaRa";

        public static int Ejecutar()
        {
            var datos = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaRa");

            var r = MessageBox.Show(
                "¿Quitar Elvelia Libreta de este equipo?\n\n"
                + "Tu información NO se borra: queda guardada en\n"
                + $"{datos}\n\n"
                + "Si vuelves a instalar el programa, la encontrará ahí.",
                "Elvelia Libreta",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return 0;

            // Que ningún proceso del programa siga abierto.
            foreach (var p in Process.GetProcessesByName("RenlaRa"))
            {
                // Skip this process; killing it would stop the uninstall before the shortcuts, the
                // registry key and the folder are handled.
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }

            foreach (var acceso in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Elvelia Libreta.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Elvelia Libreta.lnk"),
                // Instalaciones de antes, cuando se llamaba "RenlaRa".
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RenlaRa.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RenlaRa.lnk"),
            })
            {
                try { File.Delete(acceso); } catch { }
            }

            // A missing key is not an error here, and any other failure is ignored so the folder
            // removal still runs.
            try { Registry.CurrentUser.DeleteSubKeyTree(ClaveRegistro, throwOnMissingSubKey: false); }
            catch { }

            // BaseDirectory ends in a backslash, which would sit right before the closing quote in
            // the cmd line below and escape it.
            var carpeta = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The folder is removed only if it holds app\artisan, and only if its path has no
            // quote or percent sign, which cmd would read as the end of the argument or as a
            // variable. cmd runs from the temp folder so it does not hold the folder it deletes.
            if (File.Exists(Path.Combine(carpeta, "app", "artisan"))
                && carpeta.IndexOf('"') < 0 && carpeta.IndexOf('%') < 0)
            {
                // Espera unos segundos a que este programa termine de cerrarse y lo borra.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{carpeta}\"")
                {
                    CreateNoWindow = true, UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath(),
                });
            }

            MessageBox.Show("Elvelia Libreta se quitó de este equipo.",
                "Elvelia Libreta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }
}
