using System;
using System.IO;
using System.Threading;

namespace RenlaRa.Instalador
{
    /// <summary>
    /// Cómo deja la instalación en su lugar, de forma que un fallo nunca la deje a
    /// medias.
    ///
    /// El instalador solo se ocupa de la carpeta de los archivos del programa: arma
    /// el contenido nuevo al lado, y recién cuando está completo pone la carpeta en
    /// su sitio. Si algo falla después, vuelve a dejar la versión anterior.
    /// </summary>
    static class Reemplazo
    {
        public const string MensajeEnUso =
            "Algunos archivos del programa están en uso: puede que Elvelia Libreta siga " +
            "abierto o que el antivirus lo esté revisando." + "\n\n" +
            "No se cambió nada.";

        /// <summary>
        /// The ".new" and ".prev" folders are siblings of the install folder, so they are on the
        /// same volume and Directory.Move is a plain rename. For example, C:\...\Programs\RenlaRa
        /// becomes RenlaRa.new.
        /// </summary>
        public static string CarpetaNueva(string destino) =>
            Path.GetFullPath(destino).TrimEnd('\\') + ".new";

        public static string CarpetaAnterior(string destino) =>
            Path.GetFullPath(destino).TrimEnd('\\') + ".prev";

        /// <summary>Deja todo como estaba tras una instalación que se cortó. La
        /// versión anterior queda en la carpeta terminada en ".prev" mientras se
        /// cambia: si falta la carpeta del programa, se la devuelve a su sitio; si
        /// no, se la borra.</summary>
        public static void Recuperar(string destino)
        {
            destino = Path.GetFullPath(destino).TrimEnd('\\');
            string anterior = CarpetaAnterior(destino);
            if (Directory.Exists(anterior))
            {
                // A ".prev" folder with no program folder means the old version was moved aside
                // but the new one never arrived, so the old one is put back.
                if (!Directory.Exists(destino))
                    Mover(anterior, destino);            // se cayó a mitad del cambio
                else
                    BorrarSinFallar(anterior);           // todo bien: sobrante
            }
            string nueva = CarpetaNueva(destino);
            // This delete is not guarded. If it throws, the exception leaves Instalar unwrapped,
            // before anything has changed.
            if (Directory.Exists(nueva)) Directory.Delete(nueva, true);   // a medias y no usado
        }

        /// <param name="armar">Llena la carpeta temporal con el contenido nuevo.</param>
        /// <param name="revisar">Comprueba que esté completo (si no, lanza
        /// InvalidOperationException con un mensaje claro).</param>
        /// <param name="despues">Acciones ya con la instalación en su sitio (accesos
        /// directos, registro…). Si fallan, se vuelve a lo anterior.</param>
        public static void Instalar(string destino, Action<string> armar,
                                    Action<string> revisar, Action despues)
        {
            destino = Path.GetFullPath(destino).TrimEnd('\\');

            // Lo que haya quedado de cambios anteriores que se cortaron.
            Recuperar(destino);

            string nueva = CarpetaNueva(destino);

            try
            {
                Directory.CreateDirectory(nueva);
                armar(nueva);
                revisar(nueva);
            }
            catch (Exception e)
            {
                BorrarSinFallar(nueva);
                // An InvalidOperationException already carries the user-facing message, so it is
                // rethrown unchanged. Other errors get wrapped.
                if (e is InvalidOperationException) throw;
                throw new InvalidOperationException(
                    "No se pudieron copiar los archivos del programa (" + e.Message + ")." + "\n\n" +
                    "Revisa que haya espacio libre en el disco. No se cambió nada.", e);
            }

            string anterior = CarpetaAnterior(destino);

            if (Directory.Exists(destino))
            {
                try
                {
                    // Up to this point the live folder is untouched. If it can't be moved aside,
                    // the new copy is dropped and the error says nothing changed.
                    Mover(destino, anterior);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    BorrarSinFallar(nueva);
                    throw new InvalidOperationException(MensajeEnUso, e);
                }
            }

            try
            {
                Mover(nueva, destino);
                despues?.Invoke();
            }
            catch (Exception e)
            {
                // Se vuelve a lo anterior.
                if (!VolverAtras(destino, nueva, anterior))
                    throw new InvalidOperationException(
                        "La versión nueva quedó en su lugar, pero no se pudo terminar la " +
                        "instalación (" + e.Message + ")." + "\n\n" +
                        "Vuelve a abrir este instalador para completarla.", e);
                if (e is InvalidOperationException) throw;
                throw new InvalidOperationException(
                    e is IOException || e is UnauthorizedAccessException
                        ? MensajeEnUso
                        : "No se pudo terminar la instalación (" + e.Message + ")." + " No se cambió nada.",
                    e);
            }

            // The old version is deleted only after the move and the follow-up actions have both
            // succeeded.
            BorrarSinFallar(anterior);
        }

        static bool VolverAtras(string destino, string nueva, string anterior)
        {
            if (Directory.Exists(destino))
            {
                // The new version goes back to ".new" first so that the old one can return to the
                // same path. It returns true only when the earlier state is back.
                try { Mover(destino, nueva); } catch { return false; }
            }
            if (Directory.Exists(anterior))
            {
                try { Mover(anterior, destino); }
                catch
                {
                    // La anterior no pudo volver: la nueva queda en su lugar.
                    try { Mover(nueva, destino); } catch { }
                    return false;
                }
            }
            BorrarSinFallar(nueva);
            return true;
        }

        /// <summary>Mueve una carpeta; el antivirus a veces la tiene tomada por un
        /// instante, así que se repite un poco antes de rendirse.</summary>
        static void Mover(string desde, string hacia)
        {
            // Up to 5 attempts with a 400 ms pause between them, so about 1.6 s in total. Errors
            // other than IO or access errors, and the fifth failure, are thrown at once.
            int espera = 1;
            while (true)
            {
                try
                {
                    Directory.Move(desde, hacia);
                    return;
                }
                catch (Exception e) when (
                    (e is IOException || e is UnauthorizedAccessException) && espera < 5)
                {
                    Thread.Sleep(400);
                    espera++;
                }
            }
        }

        static void BorrarSinFallar(string carpeta)
        {
            try { if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true); } catch { }
        }
    }
}
