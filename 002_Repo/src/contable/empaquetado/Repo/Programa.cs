using System;
using System.Windows.Forms;

namespace RenlaRa
{
    // El inicio del programa. Con "--desinstalar" (lo que el instalador deja como
    // UninstallString) se quita del equipo; si no, abre la ventana.
    internal static class Programa
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // This check comes before any window setup, so uninstalling never opens the window.
            // The flag may be at any position in args.
            if (Array.IndexOf(args, "--desinstalar") >= 0) return Desinstalador.Ejecutar();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana(new Rutas()));
            return 0;
        }
    }
}
