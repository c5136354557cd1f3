/*
 * Checks that Json.Escribir keeps key insertion order, escapes quotes, backslashes and control
 * characters, and writes null, booleans, longs and nested lists and maps. It also checks that 1.5
 * is printed with a dot even under es-ES.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace DorvaTo.Pruebas
{
    public class JsonPruebas
    {
        [Fact]
        public void EscribeEnOrdenEscapadoYEnCulturaInvariante()
        {
            CultureInfo antes = Thread.CurrentThread.CurrentCulture;
            // es-ES uses a comma as its decimal separator. The finally block restores the thread's
            // culture so later tests are unaffected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-ES");
            try
            {
                var mapa = new Mapa
                {
                    { "z", "comillas \" barra \\ salto \n vuelta \r tab \t control \u001f" },
                    { "a", 1.5 },
                    { "m", null },
                    { "l", new List<object> { 1234567L, true, new List<object> { "x" }, new Mapa { { "k", false } } } }
                };
                Assert.Equal(
                    "{\"z\":\"comillas \\\" barra \\\\ salto \\n vuelta \\r tab \\t control \\u001f\"," +
                    "\"a\":1.5,\"m\":null,\"l\":[1234567,true,[\"x\"],{\"k\":false}]}",
                    Json.Escribir(mapa));
            }
            finally { Thread.CurrentThread.CurrentCulture = antes; }
        }
    }
}
