using System;
using System.IO;
using System.IO.Compression;

namespace RenlaRa
{
    // Los datos que dejó en este equipo la versión anterior, la que guardaba todo en local
    // (su base SQLite en la carpeta de datos). Los prepara para que la página los suba a la
    // cuenta nueva.
    internal sealed class Motor : IDisposable
    {
        private readonly Rutas rutas;

        public Motor(Rutas rutas)
        {
            this.rutas = rutas;
        }

        private string BaseDeDatos => Path.Combine(rutas.Datos, "database.sqlite");

        public bool HayDatosLocales => File.Exists(BaseDeDatos);

        // Empaqueta la base en un .zip nuevo en la carpeta temporal y devuelve su ruta.
        public string ExportarParaNube()
        {
            var archivo = Path.Combine(Path.GetTempPath(), "elvelia-datos-" + Guid.NewGuid().ToString("N") + ".zip");
            // The entry stream closes first, then the archive, which writes the zip's central
            // directory and closes the file on dispose, so the returned path is a complete zip.
            // FileShare.ReadWrite lets the copy open the base even while another process has it
            // open.
            using (var zip = new ZipArchive(File.Create(archivo), ZipArchiveMode.Create))
            using (var origen = new FileStream(BaseDeDatos, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var destino = zip.CreateEntry("database.sqlite").Open())
            {
                origen.CopyTo(destino);
            }
            // The caller owns this file and deletes it; nothing here removes it.
            return archivo;
        }

        // No guarda nada abierto entre llamadas.
        public void Dispose() { }
    }
}
