/*
 * Windows Forms tests of Ventana. Shown normally, it reports that it is listening and on which
 * port, and after closing nothing accepts connections on that port. Built with true, it stays
 * hidden. Both tests end with InstalacionPruebas.QuitarYEsperar to remove the program folder
 * afterwards.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace DorvaTo.Pruebas
{
    public class VentanaPruebas
    {
        [Fact]
        public void AlAbrirseEscuchaYAlCerrarseCalla()
        {
            string estado = null, detalle = null;
            using (var ventana = new Ventana(false))
            {
                ventana.Show();
                // The status and detail texts are found by their opening words among the window's
                // top-level controls.
                foreach (Control c in ventana.Controls)
                {
                    if (c.Text.StartsWith("Escuchando")) estado = c.Text;
                    if (c.Text.StartsWith("Puerto ")) detalle = c.Text;
                }
                ventana.Close();
            }
            try
            {
                Assert.Equal("Escuchando. La web ya puede leer tu equipo.", estado);
                Assert.NotNull(detalle);
                int puerto = int.Parse(Regex.Match(detalle, @"^Puerto (\d+),").Groups[1].Value);
                // A connection to the reported port must fail after Close, which shows the server
                // was stopped.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", puerto));
            }
            finally { InstalacionPruebas.QuitarYEsperar(); }
        }

        [Fact]
        public void EnSilencioSeQuedaOculta()
        {
            using (var ventana = new Ventana(true))
            {
                ventana.Show();
                // DoEvents processes pending window messages, so Visible reflects the state after
                // Show has been handled.
                Application.DoEvents();
                try { Assert.False(ventana.Visible); }
                finally { ventana.Close(); InstalacionPruebas.QuitarYEsperar(); }
            }
        }
    }
}
