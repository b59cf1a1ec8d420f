/*
 * Tests the installer's embedded package and its folder swap. Each test gets a throwaway temporary
 * folder holding a "RenlaRa" target with an old file, then runs Reemplazo.Instalar with callbacks
 * that succeed, throw, or block the target path, and checks which folders remain afterwards.
 * QuedaLaAnterior is the shared check that the old install is back and nothing extra sits beside
 * it. Versiones.Comparar is checked separately against fixed pairs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using RenlaRa.Instalador;
using Xunit;

namespace Pruebas
{
    public sealed class PruebasInstalador : IDisposable
    {
        /// <summary>
        /// Each test instance gets a new GUID-named folder, so tests never share files, and Dispose
        /// removes it recursively.
        /// </summary>
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), "pruebas-" + Guid.NewGuid().ToString("N"));
        private readonly string destino;

        public PruebasInstalador()
        {
            destino = Path.Combine(carpeta, "RenlaRa");
            Directory.CreateDirectory(destino);
            File.WriteAllText(Path.Combine(destino, "viejo.txt"), "1");
        }

        public void Dispose() => Directory.Delete(carpeta, true);

        /// <summary>
        /// Stands in for building the new install: it only writes nuevo.txt into the folder it is
        /// given.
        /// </summary>
        private static void Armar(string d) => File.WriteAllText(Path.Combine(d, "nuevo.txt"), "2");

        private void QuedaLaAnterior()
        {
            Assert.True(File.Exists(Path.Combine(destino, "viejo.txt")));
            Assert.False(File.Exists(Path.Combine(destino, "nuevo.txt")));
            // Checks that the parent holds no folder other than the target, so no side copy was
            // left behind.
            Assert.Equal(new[] { destino }, Directory.GetDirectories(carpeta));
        }

        [Fact]
        public void ElInstaladorTraeElProgramaConSuVersion()
        {
            using (var zip = new ZipArchive(typeof(Reemplazo).Assembly.GetManifestResourceStream("paquete.zip")))
            {
                foreach (var archivo in new[] { "RenlaRa.exe", "app/artisan", "php/php.exe", "php/php.ini" })
                    Assert.NotNull(zip.GetEntry(archivo));
                // ProductVersion is cut at the first '+', so "1.14.1+abc" is compared as "1.14.1"
                // and anything after the '+' need not appear in version.txt.
                using (var lector = new StreamReader(zip.GetEntry("version.txt").Open()))
                    Assert.Equal(
                        FileVersionInfo.GetVersionInfo(typeof(RenlaRa.Motor).Assembly.Location).ProductVersion.Split('+')[0],
                        lector.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void InstalarPoneLaNuevaYNoDejaSobrantes()
        {
            Reemplazo.Instalar(destino, Armar, d => { }, () => { });

            // After a successful run the target holds only nuevo.txt, which means viejo.txt is
            // gone.
            Assert.Equal(new[] { Path.Combine(destino, "nuevo.txt") }, Directory.GetFiles(destino));
            Assert.Equal(new[] { destino }, Directory.GetDirectories(carpeta));
        }

        [Fact]
        public void SiFallaDespuesVuelveLaAnterior()
        {
            // The fourth callback fails after the new files were built, and the failure reaches
            // the caller as an InvalidOperationException saying nothing was changed.
            var e = Assert.Throws<InvalidOperationException>(() =>
                Reemplazo.Instalar(destino, Armar, d => { }, () => throw new Exception("registro")));

            Assert.Contains("No se cambió nada", e.Message);
            QuedaLaAnterior();
        }

        [Fact]
        public void SiLaAnteriorNoPuedeVolverNoSeBorraNadaNiSeDiceQueNoCambio()
        {
            // The fourth callback moves the target to CarpetaNueva and writes a file at the target
            // path, so no folder can be moved back. Both copies must survive under their side
            // names, and the message must ask the user to rerun the installer.
            var e = Assert.Throws<InvalidOperationException>(() =>
                Reemplazo.Instalar(destino, Armar, d => { }, () =>
                {
                    // La carpeta queda tomada: ni la anterior ni la nueva pueden volver a su lugar.
                    Directory.Move(destino, Reemplazo.CarpetaNueva(destino));
                    File.WriteAllText(destino, "");
                    throw new Exception("registro");
                }));

            Assert.Contains("Vuelve a abrir este instalador", e.Message);
            Assert.True(File.Exists(Path.Combine(Reemplazo.CarpetaAnterior(destino), "viejo.txt")));
            Assert.True(File.Exists(Path.Combine(Reemplazo.CarpetaNueva(destino), "nuevo.txt")));
        }

        [Fact]
        public void SiFaltaAlgoNoSeCambiaNada()
        {
            // When the third callback throws, its own exception reaches the caller unchanged.
            var e = Assert.Throws<InvalidOperationException>(() =>
                Reemplazo.Instalar(destino, Armar, d => throw new InvalidOperationException("incompleto"), () => { }));

            Assert.Equal("incompleto", e.Message);
            QuedaLaAnterior();
        }

        [Fact]
        public void RecuperarDevuelveLaAnteriorSiFaltaLaCarpeta()
        {
            // Simulates an interrupted swap in which only the CarpetaAnterior copy exists and the
            // target name is free.
            Directory.Move(destino, Reemplazo.CarpetaAnterior(destino));

            Reemplazo.Recuperar(destino);

            QuedaLaAnterior();
        }

        [Theory]
        [InlineData("1.14.2", "1.14.1", 1)]
        [InlineData("v1.14.1", "1.14.1-3", 0)]
        [InlineData("1.14.1", "1.15", -1)]
        [InlineData("1.14.x", "1.14.1", null)]
        public void CompararVersiones(string a, string b, int? esperado)
        {
            Assert.Equal(esperado, Versiones.Comparar(a, b));
        }
    }
}
