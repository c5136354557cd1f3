using System.IO;

namespace DorvaTo
{
    // Dónde vive la herramienta en el equipo del cliente.
    //
    // Va en una carpeta propia del usuario, para que entrar y salir no pida
    // administrador ni toque nada compartido del sistema.
    internal static class Rutas
    {
        internal static string Carpeta
        {
            // Per-user local application data, so installing and removing never needs
            // administrator rights.
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DorvaTo"); }
        }

        internal static string Programa
        {
            get { return Path.Combine(Carpeta, "DorvaTo.exe"); }
        }

        // El PowerShell de la primera versión, que se borra si vuelve a quedar como sobra.
        internal static string EscanerViejo
        {
            // Only a name to delete; nothing here creates this file.
            get { return Path.Combine(Carpeta, "DorvaTo.ps1"); }
        }
    }
}
