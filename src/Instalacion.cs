using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace DorvaTo
{
    // Lo que hace que arranque solo al entrar en Windows.
    //
    // Los accesos directos del inicio y del menú se crean con el programa que Windows
    // ya trae para eso (WScript.Shell).
    internal static class Instalacion
    {
        internal static string Web = "https://hardware-portal.example";

        internal static void Asegurar()
        {
            // The folder must exist before the copy and before any shortcut points into it.
            Directory.CreateDirectory(Rutas.Carpeta);
            // Las versiones antiguas dejaban el escáner de PowerShell en la carpeta.
            try { File.Delete(Rutas.EscanerViejo); }
            catch { }
            // The copy goes first so the shortcuts and the dorvato link below point at a program
            // that exists.
            CopiarPrograma();
            // The startup shortcut passes --silencio so logging in starts the program hidden; the
            // Start menu one opens the window.
            CrearAcceso(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "--silencio");
            CrearAcceso(CarpetaMenuInicio(), null);
            RegistrarEnlace();
        }

        // A la carpeta propia, para que el acceso directo no apunte nunca a una
        // copia que el usuario se ha llevado a otro sitio.
        private static void CopiarPrograma()
        {
            string yo = System.Windows.Forms.Application.ExecutablePath;
            // Running from the folder's own copy: copying a file onto itself would fail, so
            // nothing is done.
            if (string.Equals(yo, Rutas.Programa, StringComparison.OrdinalIgnoreCase)) return;

            // An IOException, such as the target copy being in use, leaves the existing copy in
            // place.
            try { File.Copy(yo, Rutas.Programa, true); }
            catch (IOException) { }
        }

        private static string CarpetaMenuInicio()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        }

        private static void CrearAcceso(string carpeta, string argumentos)
        {
            try
            {
                Directory.CreateDirectory(carpeta);

                Type tipo = Type.GetTypeFromProgID("WScript.Shell");
                // Without WScript.Shell no shortcut is made, and installation carries on.
                if (tipo == null) return;

                object shell = Activator.CreateInstance(tipo);
                object acceso = tipo.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                                                  null, shell, new object[] { Path.Combine(carpeta, "DorvaTo.lnk") });
                Type tipoAcceso = acceso.GetType();
                Poner(tipoAcceso, acceso, "TargetPath", Rutas.Programa);
                // A null argument becomes an empty string, so the Start menu shortcut has no
                // arguments.
                Poner(tipoAcceso, acceso, "Arguments", argumentos ?? string.Empty);
                Poner(tipoAcceso, acceso, "WorkingDirectory", Rutas.Carpeta);
                Poner(tipoAcceso, acceso, "Description", "Lee las piezas de este PC para CYLETIX Setup");
                // ",0" picks the first icon inside the program file.
                Poner(tipoAcceso, acceso, "IconLocation", Rutas.Programa + ",0");
                tipoAcceso.InvokeMember("Save", BindingFlags.InvokeMethod, null, acceso, null);
            }
            catch { }
        }

        private static void Poner(Type tipo, object destino, string propiedad, string valor)
        {
            tipo.InvokeMember(propiedad, BindingFlags.SetProperty, null, destino, new object[] { valor });
        }

        // El enlace dorvato: abre el programa de la carpeta propia, en silencio, para
        // que la web pueda despertarlo.
        private static void RegistrarEnlace()
        {
            try
            {
                using (RegistryKey clase = Registry.CurrentUser.CreateSubKey(@"Software\Classes\dorvato"))
                {
                    if (clase == null) return;
                    // The default value and an empty "URL Protocol" value are what make Windows
                    // treat dorvato as a link scheme.
                    clase.SetValue(string.Empty, "URL:DorvaTo");
                    clase.SetValue("URL Protocol", string.Empty);
                    using (RegistryKey mando = clase.CreateSubKey(@"shell\open\command"))
                    {
                        if (mando != null)
                            mando.SetValue(string.Empty, "\"" + Rutas.Programa + "\" --silencio");
                    }
                }
            }
            catch { }
        }

        internal static void Quitar()
        {
            // false: a missing key is not an error, so removing twice does no harm.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\dorvato", false); }
            catch { }

            string[] carpetas = { Environment.GetFolderPath(Environment.SpecialFolder.Startup), CarpetaMenuInicio() };
            foreach (string carpeta in carpetas)
            {
                try { File.Delete(Path.Combine(carpeta, "DorvaTo.lnk")); }
                catch { }
            }

            // Un proceso no puede borrar la carpeta desde la que corre: un comando
            // aparte espera dos segundos y la borra entera.
            try
            {
                // The path goes inside a quoted cmd line, where a quote or a percent sign would
                // change the command, so folder removal is skipped for such paths.
                if (Rutas.Carpeta.IndexOfAny(new char[] { '"', '%' }) < 0)
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak > nul & rmdir /s /q \"" + Rutas.Carpeta + "\"")
                                  { CreateNoWindow = true, UseShellExecute = false });
            }
            catch { }
        }
    }
}
