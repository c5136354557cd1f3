// SUSTITUTO: no es código de Windows. Es el equipo que WMI y el registro de eventos leerían, para
// máquinas sin Windows: filas de texto en la carpeta que nombra la variable EQUIPO_WINDOWS.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    internal static class Equipo
    {
        // Un fichero por clase (o por registro): bloques de líneas Propiedad=valor separados por
        // una línea vacía. El valor es lo que sigue al primer '='.
        internal static List<Dictionary<string, string>> Filas(string fichero)
        {
            string carpeta = Environment.GetEnvironmentVariable("EQUIPO_WINDOWS");
            if (string.IsNullOrEmpty(carpeta)) throw new FileNotFoundException("EQUIPO_WINDOWS no nombra ninguna carpeta", fichero);
            var filas = new List<Dictionary<string, string>>();
            Dictionary<string, string> fila = null;
            foreach (string linea in File.ReadAllLines(Path.Combine(carpeta, fichero)))
            {
                int igual = linea.IndexOf('=');
                if (linea.Trim().Length == 0) { fila = null; continue; }
                if (igual < 0) continue;
                if (fila == null) { fila = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); filas.Add(fila); }
                fila[linea.Substring(0, igual).Trim()] = linea.Substring(igual + 1);
            }
            return filas;
        }
    }
}
