using System;
using System.IO;

namespace DorvaTo.Pruebas
{
    // Lo que comparten las pruebas: la raíz del proyecto y un equipo de filas escrito a mano.
    internal static class EquipoDePrueba
    {
        internal static string Raiz()
        {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(carpeta, "stubs"))) carpeta = Path.GetDirectoryName(carpeta);
            return carpeta;
        }

        // Pares fichero, texto: cada uno se escribe en una carpeta nueva, que pasa a ser el equipo.
        internal static void Usar(params string[] ficherosYTextos)
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "equipo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            for (int i = 0; i < ficherosYTextos.Length; i += 2)
                File.WriteAllText(Path.Combine(carpeta, ficherosYTextos[i]), ficherosYTextos[i + 1]);
            Environment.SetEnvironmentVariable("EQUIPO_WINDOWS", carpeta);
        }
    }
}
