/*
 * Wraps one ServidorLocal instance. Arrancar first kills leftover PowerShell scanner processes and
 * then starts that server, and Parar stops it. Responde checks the server by requesting /status on
 * its port over loopback. Barrer can also be called on its own, so the sweep can be repeated.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;

namespace DorvaTo
{
    // Mantiene a mano el escucha local donde lo comprueba la web.
    internal sealed class Servicio
    {
        internal int PuertoVivo
        {
            get { return servidor.PuertoVivo; }
        }

        // Quita de en medio los escáneres viejos y arranca el servidor local.
        internal void Arrancar()
        {
            Barrer();
            servidor.Arrancar();
        }

        // Cierra los PowerShell que sigan sirviendo el escáner de la primera versión.
        internal void Barrer()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("powershell"))
                {
                    try
                    {
                        // Each process is checked and killed inside its own try, so one that has
                        // exited or denies access does not stop the sweep.
                        if (EsUnEscanerViejo(p.Id)) p.Kill();
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static bool EsUnEscanerViejo(int pid)
        {
            using (ManagementObjectSearcher busca = new ManagementObjectSearcher(
                       "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid.ToString(CultureInfo.InvariantCulture)))
            {
                using (ManagementObjectCollection found = busca.Get())
                {
                    foreach (ManagementObject fila in found)
                    {
                        // CommandLine can be null when WMI cannot read it; it then becomes empty
                        // text and counts as not a scanner. Only the first row is examined.
                        string lineaDeOrden = (fila["CommandLine"] ?? string.Empty).ToString();
                        return lineaDeOrden.IndexOf("DorvaTo.ps1", StringComparison.OrdinalIgnoreCase) >= 0
                            && lineaDeOrden.IndexOf("-Serve", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
            }
            return false;
        }

        internal void Parar()
        {
            servidor.Parar();
        }

        internal bool Responde()
        {
            int puerto = servidor.PuertoVivo;
            // A port of 0 is taken to mean no server is listening, so no request is sent.
            if (puerto == 0) return false;
            try
            {
                HttpWebRequest pedido = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + puerto.ToString(CultureInfo.InvariantCulture) + "/status");
                pedido.Timeout = 1500;
                // The site's address goes out as Origin. Any exception yields false, including the
                // 1500 ms timeout and an error status that makes GetResponse throw.
                pedido.Headers.Add("Origin", Instalacion.Web);
                using (HttpWebResponse respuesta = (HttpWebResponse)pedido.GetResponse())
                    return respuesta.StatusCode == HttpStatusCode.OK;
            }
            catch { return false; }
        }

        private readonly ServidorLocal servidor = new ServidorLocal();
    }
}
