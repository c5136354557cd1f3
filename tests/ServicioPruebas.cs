/*
 * Checks that Servicio.Barrer ends a process whose command line names DorvaTo.ps1 with -Serve, and
 * leaves one without -Serve running.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DorvaTo.Pruebas
{
    public class ServicioPruebas
    {
        // Un "powershell" de mentira: una copia de /bin/sh con ese nombre, que espera un minuto.
        private static Process PowerShell(string carpeta, string argumentos)
        {
            // The copied sh runs the -c script and keeps the remaining words as positional
            // arguments. They therefore appear in /proc cmdline, which the stub WMI reports as
            // CommandLine.
            return Process.Start(new ProcessStartInfo(Path.Combine(carpeta, "powershell"), "-c \"sleep 60; :\" " + argumentos) { UseShellExecute = false });
        }

        [Fact]
        public void BarrerCierraSoloLosEscaneresViejos()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "powershell-de-prueba");
            Directory.CreateDirectory(carpeta);
            File.Copy("/bin/sh", Path.Combine(carpeta, "powershell"), true);
            Process viejo = PowerShell(carpeta, "DorvaTo.ps1 -Serve");
            Process otro = PowerShell(carpeta, "DorvaTo.ps1");
            try
            {
                new Servicio().Barrer();
                // The -Serve process must end within two seconds. The finally block kills whatever
                // is still running.
                Assert.True(viejo.WaitForExit(2000));
                Assert.False(otro.HasExited);
            }
            finally
            {
                if (!viejo.HasExited) viejo.Kill();
                if (!otro.HasExited) otro.Kill();
            }
        }
    }
}
