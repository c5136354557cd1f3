/*
 * Tests that Instalacion.Asegurar puts the program in place, removes an old scanner file and
 * registers the dorvato URL scheme under the current user. It also tests that Instalacion.Quitar
 * undoes this and can be called twice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DorvaTo.Pruebas
{
    public class InstalacionPruebas
    {
        // Quitar deja la carpeta al cmd.exe de stubs/, que la borra a los dos segundos.
        internal static bool QuitarYEsperar()
        {
            // Putting stubs first on PATH makes the process that Quitar launches find the stub
            // cmd.exe before any other.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(EquipoDePrueba.Raiz(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Instalacion.Quitar();
            // Polls every 200 ms for up to ten seconds, which leaves time for the delayed
            // deletion.
            Stopwatch reloj = Stopwatch.StartNew();
            while (Directory.Exists(Rutas.Carpeta) && reloj.ElapsedMilliseconds < 10000) Thread.Sleep(200);
            return !Directory.Exists(Rutas.Carpeta);
        }

        [Fact]
        public void InstalaYSeQuitaSinDejarNada()
        {
            Directory.CreateDirectory(Rutas.Carpeta);
            // The old scanner file is planted first so that the test can check that Asegurar
            // deletes it.
            File.WriteAllText(Rutas.EscanerViejo, "viejo");

            Instalacion.Asegurar();
            Assert.False(File.Exists(Rutas.EscanerViejo));
            Assert.True(File.Exists(Rutas.Programa));
            using (RegistryKey clase = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dorvato"))
            {
                Assert.Equal("URL:DorvaTo", clase.GetValue(string.Empty));
                Assert.Equal(string.Empty, clase.GetValue("URL Protocol"));
                using (RegistryKey mando = clase.OpenSubKey(@"shell\open\command"))
                    Assert.Equal("\"" + Rutas.Programa + "\" --silencio", mando.GetValue(string.Empty));
            }

            Assert.True(QuitarYEsperar());
            // Quitar also deletes the URL class key from the registry.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\dorvato"));
            // Una segunda vez no hace daño.
            Instalacion.Quitar();
        }
    }
}
