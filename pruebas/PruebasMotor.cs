/*
 * Tests Motor against a data folder redirected to a temporary one. The constructor points
 * XDG_DATA_HOME there before creating Rutas, and Dispose restores the previous value and deletes
 * the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using RenlaRa;
using Xunit;

namespace Pruebas
{
    // Rutas lee %LOCALAPPDATA%; con Mono sale de XDG_DATA_HOME, que aquí apunta a una
    // carpeta temporal.
    public sealed class PruebasMotor : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can put the variable back, including null when it was unset.
        /// </summary>
        private readonly string anterior = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), "pruebas-" + Guid.NewGuid().ToString("N"));
        private readonly Motor motor;
        private readonly string baseDeDatos;

        public PruebasMotor()
        {
            // This must be set before new Rutas(), which reads the folder only once, in its
            // constructor.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", carpeta);
            var rutas = new Rutas();
            motor = new Motor(rutas);
            baseDeDatos = Path.Combine(rutas.Datos, "database.sqlite");
        }

        public void Dispose()
        {
            motor.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", anterior);
            Directory.Delete(carpeta, true);
        }

        [Fact]
        public void HayDatosLocalesSoloConLaBaseAnterior()
        {
            Assert.False(motor.HayDatosLocales);
            // Only the file's existence counts, and its contents are never read.
            File.WriteAllText(baseDeDatos, "SQLite format 3");
            Assert.True(motor.HayDatosLocales);
        }

        [Fact]
        public void ExportarParaNubeEmpaquetaLaBaseTalCual()
        {
            // The fixed seed produces the same 70000 bytes on every run.
            var bytes = new byte[70000];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(baseDeDatos, bytes);

            var archivo = motor.ExportarParaNube();
            try
            {
                using (var zip = new ZipArchive(File.OpenRead(archivo)))
                using (var copia = new MemoryStream())
                {
                    // The zip must hold exactly one entry, byte-identical to the source file.
                    Assert.Single(zip.Entries);
                    zip.Entries[0].Open().CopyTo(copia);
                    Assert.Equal(bytes, copia.ToArray());
                }
            }
            finally { File.Delete(archivo); }
        }
    }
}
