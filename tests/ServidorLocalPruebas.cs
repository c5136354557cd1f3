using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

// Los servidores de estas pruebas toman los puertos de verdad: de una en una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvaTo.Pruebas
{
    public class ServidorLocalPruebas
    {
        /// <summary>
        /// Sends to PuertoVivo, the port the server actually bound. Origin and
        /// Access-Control-Request-Headers are added only when given, and the call blocks until the
        /// response arrives.
        /// </summary>
        private static HttpResponseMessage Pedir(ServidorLocal servidor, HttpMethod metodo, string ruta, string origen, string cabecerasPedidas = null)
        {
            var pedido = new HttpRequestMessage(metodo, "http://127.0.0.1:" + servidor.PuertoVivo + ruta);
            if (origen != null) pedido.Headers.Add("Origin", origen);
            if (cabecerasPedidas != null) pedido.Headers.Add("Access-Control-Request-Headers", cabecerasPedidas);
            using (var cliente = new HttpClient())
                return cliente.SendAsync(pedido).Result;
        }

        private static string Cabecera(HttpResponseMessage respuesta, string nombre)
        {
            // Gives null when the header is absent, so tests can assert that it was not sent.
            // Several values are joined with commas.
            var valores = respuesta.Headers.Contains(nombre) ? respuesta.Headers.GetValues(nombre) : null;
            return valores == null ? null : string.Join(",", valores);
        }

        private static string Cuerpo(HttpResponseMessage respuesta)
        {
            return respuesta.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void StatusResponde()
        {
            var servidor = new ServidorLocal();
            servidor.Arrancar();
            try
            {
                var respuesta = Pedir(servidor, HttpMethod.Get, "/status", "https://picker.example");
                Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
                Assert.Equal("https://picker.example", Cabecera(respuesta, "Access-Control-Allow-Origin"));
                string cuerpo = Cuerpo(respuesta);
                // Only the start and the end of the body are checked, so the fields between them
                // are free to vary.
                Assert.StartsWith("{\"app\":\"dorvato\",", cuerpo);
                Assert.EndsWith(",\"ready\":true}", cuerpo);
            }
            finally { servidor.Parar(); }
        }

        [Fact]
        public void PreflightSoloParaOrigenesAprobados()
        {
            var servidor = new ServidorLocal();
            servidor.Arrancar();
            try
            {
                // A preflight from the approved origin gets 204 with the private-network
                // permission, and the requested header names are echoed back.
                var aprobado = Pedir(servidor, HttpMethod.Options, "/inventory", "https://picker.example", "x-pedido");
                Assert.Equal(HttpStatusCode.NoContent, aprobado.StatusCode);
                Assert.Equal("true", Cabecera(aprobado, "Access-Control-Allow-Private-Network"));
                Assert.Equal("x-pedido", Cabecera(aprobado, "Access-Control-Allow-Headers"));

                // The same preflight from another origin gets 403 and none of the CORS headers.
                var ajeno = Pedir(servidor, HttpMethod.Options, "/inventory", "https://otra.example", "x-pedido");
                Assert.Equal(HttpStatusCode.Forbidden, ajeno.StatusCode);
                Assert.Null(Cabecera(ajeno, "Access-Control-Allow-Private-Network"));
                Assert.Null(Cabecera(ajeno, "Access-Control-Allow-Headers"));
                Assert.Null(Cabecera(ajeno, "Access-Control-Allow-Origin"));
            }
            finally { servidor.Parar(); }
        }

        [Fact]
        public void RechazosYRutaDesconocida()
        {
            var servidor = new ServidorLocal();
            servidor.Arrancar();
            try
            {
                // A request without Origin is refused, with a body saying the origin is missing.
                var sinOrigen = Pedir(servidor, HttpMethod.Get, "/status", null);
                Assert.Equal(HttpStatusCode.Forbidden, sinOrigen.StatusCode);
                Assert.Contains("falta el origen", Cuerpo(sinOrigen));

                var ajenoStatus = Pedir(servidor, HttpMethod.Get, "/status", "https://otra.example");
                Assert.Equal(HttpStatusCode.Forbidden, ajenoStatus.StatusCode);
                // On /status the other origin is still echoed, so a page from it can read the 403.
                // On /inventory, below, that header is absent.
                Assert.Equal("https://otra.example", Cabecera(ajenoStatus, "Access-Control-Allow-Origin"));

                var ajenoInventario = Pedir(servidor, HttpMethod.Get, "/inventory", "https://otra.example");
                Assert.Equal(HttpStatusCode.Forbidden, ajenoInventario.StatusCode);
                Assert.Null(Cabecera(ajenoInventario, "Access-Control-Allow-Origin"));

                // An unknown path from the approved origin gives 404.
                Assert.Equal(HttpStatusCode.NotFound, Pedir(servidor, HttpMethod.Get, "/otra", "https://picker.example").StatusCode);
            }
            finally { servidor.Parar(); }
        }

        [Fact]
        public void ConElPrimerPuertoOcupadoTomaElSiguiente()
        {
            // Holding 7317 on loopback forces the server to the next port, 7318.
            var ocupa = new TcpListener(IPAddress.Loopback, 7317);
            ocupa.Start();
            var servidor = new ServidorLocal();
            try
            {
                servidor.Arrancar();
                Assert.Equal(7318, servidor.PuertoVivo);
                Assert.Equal(HttpStatusCode.OK, Pedir(servidor, HttpMethod.Get, "/status", "https://picker.example").StatusCode);
            }
            finally
            {
                servidor.Parar();
                ocupa.Stop();
            }
        }
    }
}
