using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace DorvaTo
{
    // ---------------------------------------------------
    // Servidor local: responde al picker del navegador
    // con el estado y el inventario, y autoriza a esos
    // mismos orígenes por CORS y por Private Network Access.
    // ---------------------------------------------------
    internal sealed class ServidorLocal
    {
        // Orígenes aprobados. No se usa `*`: `*` permitiría que cualquier
        // página web del PC leyera el inventario en silencio.
        private static readonly string[] OrigenesPermitidos = new string[]{"https://picker.example", "https://www.picker.example", "https://picker-pages.example", Instalacion.Web};
        // Puertos que se prueban en orden; se queda el primero libre.
        private static readonly int[] Puertos = new int[]{7317, 7318, 7319, 7417, 7517};

        private HttpListener escucha;
        private Thread hilo;
        internal int PuertoVivo { get; private set; }

        internal void Arrancar()
        {
            // Stops any earlier listener first, so calling this twice leaves only one open port
            // and PuertoVivo always names the port now in use.
            Parar();
            foreach (int puerto in Puertos)
            {
                HttpListener candidato = new HttpListener();
                // http://127.0.0.1 es zona segura: el navegador no lo
                // trata como mixed content y habla con esto igual que con
                // localhost.
                candidato.Prefixes.Add("http://127.0.0.1:" + puerto.ToString(CultureInfo.InvariantCulture) + "/");
                try
                {
                    // Start throws when another process holds the port. The candidate is closed
                    // and the next port in the list is tried.
                    candidato.Start();
                    escucha = candidato;
                    PuertoVivo = puerto;
                    break;
                }
                catch
                {
                    candidato.Close();
                }
            }
            // If every port was taken, no thread starts and PuertoVivo stays 0.
            if (escucha == null) return;
            hilo = new Thread(Atender);
            // A background thread does not keep the process alive after the forms close.
            hilo.IsBackground = true;
            hilo.Start();
        }

        internal void Parar()
        {
            try { if (escucha != null) escucha.Stop(); } catch { }
            escucha = null;
            PuertoVivo = 0;
        }

        private void Atender()
        {
            // Reads the field once, so Parar setting it to null does not touch this loop. Stop
            // makes GetContext throw, which ends the loop.
            HttpListener es = escucha;
            while (es != null && es.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = es.GetContext(); }
                catch { break; } // el listener se paró
                // A failing request must not end the loop. Its response is closed so the browser
                // is not left waiting.
                try { Responder(contexto); }
                catch
                {
                    try { contexto.Response.Close(); } catch { }
                }
            }
        }

        private static void Responder(HttpListenerContext contexto)
        {
            HttpListenerRequest req = contexto.Request;
            HttpListenerResponse res = contexto.Response;
            string origen = req.Headers["Origin"];
            bool aprobado = false;
            if (!String.IsNullOrEmpty(origen))
            {
                foreach (string permitido in OrigenesPermitidos)
                    if (String.Equals(origen, permitido, StringComparison.OrdinalIgnoreCase)) { aprobado = true; break; }
            }
            // Other origins get no allow header, so the browser keeps the body from their script.
            if (aprobado) res.Headers.Add("Access-Control-Allow-Origin", origen);
            res.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            // The allow header changes with the origin, so caches must not reuse one origin's
            // answer for another.
            res.Headers.Add("Vary", "Origin");
            res.Headers.Add("Cache-Control", "no-store");

            if (req.HttpMethod == "OPTIONS")
            {
                if (aprobado)
                {
                    // Private Network Access: Chrome bloquea el preflight
                    // hacia una IP privada salvo que se conceda esto.
                    res.Headers.Add("Access-Control-Allow-Private-Network", "true");
                    string pedidos = req.Headers["Access-Control-Request-Headers"];
                    // Echoes whatever headers the preflight asked for, or Content-Type when it
                    // asked for none.
                    res.Headers.Add("Access-Control-Allow-Headers", String.IsNullOrEmpty(pedidos) ? "Content-Type" : pedidos);
                    // The browser may reuse this preflight for 600 seconds, which is 10 minutes.
                    res.Headers.Add("Access-Control-Max-Age", "600");
                }
                // A refused preflight gets 403 with no allow headers, so the real request is never
                // sent.
                res.StatusCode = aprobado ? 204 : 403;
                res.Close();
                return;
            }

            string cuerpo;
            // Requests without an Origin header are refused before any route is read.
            if (String.IsNullOrEmpty(origen))
            {
                // Sin Origin no es el picker: se rechaza.
                res.StatusCode = 403;
                cuerpo = "{\"error\":\"falta el origen\"}";
            }
            else if (!aprobado)
            {
                if (req.Url.AbsolutePath == "/status")
                {
                    // Para /status se deja leer el rechazo, así el origen
                    // sabe enseguida que no está permitido.
                    res.Headers.Add("Access-Control-Allow-Origin", origen);
                    res.StatusCode = 403;
                    cuerpo = "{\"app\":\"dorvato\",\"error\":\"origen no permitido\"}";
                }
                else
                {
                    res.StatusCode = 403;
                    cuerpo = "{\"error\":\"origen no permitido\"}";
                }
            }
            else
            {
                string rutaDePedido = req.Url.AbsolutePath;
                if (rutaDePedido == "/status")
                    cuerpo = "{\"app\":\"dorvato\",\"version\":" + Escaner.SchemaVersion.ToString(CultureInfo.InvariantCulture) + ",\"build\":\"" + Escaner.Build + "\",\"ready\":true}";
                else if (rutaDePedido == "/inventory")
                    cuerpo = Escaner.InventarioJson();
                else if (rutaDePedido == "/health")
                    cuerpo = Escaner.SaludJson();
                else
                {
                    res.StatusCode = 404;
                    cuerpo = "{\"error\":\"ruta desconocida\"}";
                }
            }

            byte[] bytes = Encoding.UTF8.GetBytes(cuerpo);
            res.ContentType = "application/json; charset=utf-8";
            // The length is in UTF-8 bytes, not characters. For example, "ñ" is one character but
            // two bytes.
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }
    }
}
