using System;
using System.Globalization;

namespace RenlaRa.Instalador
{
    /// <summary>
    /// Lectura y comparación de versiones del programa: «1.14.1», «v1.14.1»,
    /// «1.14.1-3» (el número que pone la página le agrega la revisión). Sirve
    /// para no instalar nunca una versión anterior, porque la base de datos del
    /// cliente queda guardada en un formato que esa versión no entiende.
    /// </summary>
    static class Versiones
    {
        /// <summary>La versión en forma de «Version» de .NET (máximo cuatro
        /// partes). Lo que sigue a «-», «+» o un espacio se descarta; si alguna
        /// parte no es un número, devuelve null.</summary>
        public static Version Leer(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            string v = texto.Trim().TrimStart('v', 'V');
            // Everything after "-" is dropped, so "1.14.1-3" and "1.14.1-4" compare as equal.
            int corte = v.IndexOfAny(new[] { '-', '+', ' ' });
            if (corte >= 0) v = v.Substring(0, corte);

            string[] partes = v.Split('.');
            if (partes.Length < 1 || partes.Length > 4) return null;

            int[] n = new int[4];
            for (int i = 0; i < partes.Length; i++)
                if (!int.TryParse(partes[i], NumberStyles.None,
                                  CultureInfo.InvariantCulture, out n[i])) return null;
            return new Version(n[0], n[1], n[2], n[3]);
        }

        /// <summary>-1 si a es más vieja, 0 si es igual y 1 si es más nueva.
        /// null si alguna no se pudo leer.</summary>
        public static int? Comparar(string a, string b)
        {
            Version va = Leer(a), vb = Leer(b);
            if (va == null || vb == null) return null;
            return va.CompareTo(vb);
        }
    }
}
