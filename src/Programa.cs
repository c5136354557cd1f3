/*
 * A named mutex lets only one copy run. A later start exits at once, with a message unless
 * --silencio is among the arguments, and the first copy runs the window until it closes.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DorvaTo
{
    internal static class Programa
    {
        [STAThread]
        internal static void Main(string[] argumentos)
        {
            bool silencio = Array.IndexOf(argumentos, "--silencio") >= 0;

            bool nueva;
            using (Mutex mutex = new Mutex(true, @"DorvaTo · una sola copia", out nueva))
            {
                if (!nueva)
                {
                    if (!silencio) MessageBox.Show("DorvaTo ya está abierto.", "DorvaTo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Ventana(silencio));
                // Keeps the mutex referenced until Run returns, so the name stays held while the
                // window is open.
                GC.KeepAlive(mutex);
            }
        }
    }
}
