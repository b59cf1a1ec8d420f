using System;
using System.IO;

namespace RenlaRa
{
    // Dónde guarda el programa lo de este equipo: %LOCALAPPDATA%\RenlaRa, la carpeta que
    // el desinstalador nunca borra.
    internal sealed class Rutas
    {
        public Rutas()
        {
            Datos = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaRa");
            // This does nothing if the folder exists. A new Rutas always leaves Datos in place for
            // the log and the database path.
            Directory.CreateDirectory(Datos);
        }

        public string Datos { get; }

        // Deja una línea con fecha en el registro. Nunca falla: se llama desde los catch.
        public void Anotar(string texto)
        {
            try
            {
                // The "s" format writes local time as year-month-day then hour, so the lines sort
                // by time.
                File.AppendAllText(Path.Combine(Datos, "registro.txt"),
                    DateTime.Now.ToString("s") + " " + texto + Environment.NewLine);
            }
            catch { }
        }
    }
}
