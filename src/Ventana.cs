/*
 * Builds the dark status window by hand with fixed pixel bounds, and drives the rest of the
 * program from its events. Load darkens the title bar, puts the copy, shortcuts and link in place
 * through Instalacion, starts the service and then polls it every 1.5 s with Mirar, which repaints
 * the two status labels. Closing stops the timer and the server. The buttons open the site, its
 * scanner page or the install folder, or uninstall.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;

namespace DorvaTo
{
    // Lo que se ve al abrirlo por las buenas: el estado y los botones.
    internal sealed class Ventana : Form
    {
        private readonly Servicio servicio;
        private readonly Label estado;
        private readonly Label detalle;
        /// <summary>
        /// This is the Windows Forms timer, so Tick, and with it Mirar, runs on the UI thread and
        /// may set the labels directly.
        /// </summary>
        private readonly Timer reloj;

        private static readonly Color Fondo   = Color.FromArgb(14, 15, 13);
        private static readonly Color Papel   = Color.FromArgb(244, 241, 232);
        private static readonly Color Apagado = Color.FromArgb(150, 148, 140);
        private static readonly Color Cobre   = Color.FromArgb(240, 107, 45);
        private static readonly Color Verde   = Color.FromArgb(122, 184, 122);

        internal Ventana(bool silencio)
        {
            servicio = new Servicio();
            estado = new Label();
            detalle = new Label();
            reloj = new Timer();

            Text = "DorvaTo";
            BackColor = Fondo;
            ForeColor = Papel;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 320);
            // Takes the icon from the running executable. If extraction fails, the form keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            Label titulo = new Label();
            titulo.Text = "DorvaTo";
            titulo.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            titulo.ForeColor = Papel;
            titulo.SetBounds(24, 20, 300, 30);
            Controls.Add(titulo);

            Label sub = new Label();
            sub.Text = "Lee las piezas de este ordenador y se las pasa a CYLETIX Setup\ncuando tú se lo pides. Nada sale de esta máquina.";
            sub.ForeColor = Apagado;
            sub.SetBounds(24, 52, 412, 36);
            Controls.Add(sub);

            estado.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            estado.SetBounds(24, 104, 412, 22);
            Controls.Add(estado);

            detalle.ForeColor = Apagado;
            detalle.SetBounds(24, 128, 412, 34);
            Controls.Add(detalle);

            // Only this first button is drawn as the primary, copper one.
            Boton("Volver a CYLETIX Setup", 24, 178, 200, true, delegate(object s, EventArgs e) { Abrir(Instalacion.Web); });
            Boton("Ver lo que lee", 236, 178, 200, false, delegate(object s, EventArgs e) { Abrir(Instalacion.Web + "/privacidad/escaner"); });
            Boton("Abrir su carpeta", 24, 218, 200, false, delegate(object s, EventArgs e) { Abrir(Rutas.Carpeta); });
            Boton("Quitar del ordenador", 236, 218, 200, false, delegate(object s, EventArgs e) { Desinstalar(); });

            Boton("Cerrar DorvaTo", 24, 264, 412, false, delegate(object s, EventArgs e) { Close(); });

            reloj.Interval = 1500;
            reloj.Tick += delegate(object s, EventArgs e) { Mirar(); };
            Load += delegate(object s, EventArgs e)
            {
                // Runs in Load because DwmSetWindowAttribute needs the window handle, which exists
                // by then.
                BarraOscura();
                // Installation comes before Arrancar on every start, the first included, so the
                // copy, shortcuts and dorvato link are always refreshed.
                Instalacion.Asegurar();
                servicio.Arrancar();
                Mirar();
                reloj.Start();
                // Started with --silencio (from startup or the dorvato link), the window is
                // hidden once it has been shown, since the showing that follows Load would undo a
                // Hide made here; the server and timer keep running.
                if (silencio)
                {
                    WindowState = FormWindowState.Minimized;
                    // Minimized keeps the form from flashing at full size before the queued Hide
                    // runs.
                    BeginInvoke(new MethodInvoker(Hide));
                }
            };
            // Stopping the timer first keeps a last Tick from probing a server that is being
            // stopped.
            FormClosing += delegate(object s, FormClosingEventArgs e) { reloj.Stop(); servicio.Parar(); };
        }

        private void Boton(string texto, int x, int y, int ancho, bool principal, EventHandler alPulsar)
        {
            Button boton = new Button();
            boton.Text = texto;
            boton.SetBounds(x, y, ancho, 32);
            boton.FlatStyle = FlatStyle.Flat;
            boton.BackColor = principal ? Cobre : Color.FromArgb(26, 27, 25);
            boton.ForeColor = principal ? Color.FromArgb(20, 14, 10) : Papel;
            boton.FlatAppearance.BorderColor = principal ? Cobre : Color.FromArgb(58, 58, 54);
            boton.Click += alPulsar;
            Controls.Add(boton);
        }

        private void Mirar()
        {
            // The sweep repeats on every tick, so an old PowerShell scanner started later is also
            // closed within about 1.5 s.
            servicio.Barrer();
            // Responde can wait up to 1500 ms, and the window does not respond while it waits.
            if (servicio.Responde())
            {
                estado.ForeColor = Verde;
                estado.Text = "Escuchando. La web ya puede leer tu equipo.";
                detalle.Text = "Puerto " + servicio.PuertoVivo.ToString(CultureInfo.InvariantCulture) +
                               ", solo en esta máquina (127.0.0.1).\nDéjalo abierto mientras usas CYLETIX Setup.";
            }
            else
            {
                estado.ForeColor = Cobre;
                estado.Text = "Arrancando…";
                detalle.Text = "Si esto no cambia en unos segundos, es que Windows tiene\nreservados sus puertos. Escríbenos y añadimos otro.";
            }
        }

        private static void Abrir(string destino)
        {
            // Process.Start receives either a URL or a folder path. A failure is reported in a
            // warning box rather than ending the program.
            try { Process.Start(destino); }
            catch (Exception mal)
            { MessageBox.Show("No se ha podido abrir:\n" + destino + "\n\n" + mal.Message, "DorvaTo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Desinstalar()
        {
            DialogResult ok = MessageBox.Show("Se cierra DorvaTo y se borra su carpeta, su acceso directo y el enlace del registro.\n\nTu ficha de CYLETIX Setup no se toca: vive en el navegador, no aquí.\n\n¿Lo quitamos?",
                                              "Quitar DorvaTo", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;
            // Timer and server stop before Quitar, so nothing is served while the shortcuts,
            // registry link and folder are removed.
            reloj.Stop();
            servicio.Parar();
            Instalacion.Quitar();
            MessageBox.Show("Quitado. Gracias por probarlo.", "DorvaTo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Application.Exit ends the message loop, so the process can leave the folder that
            // Quitar's delayed command deletes.
            Application.Exit();
        }

        // La barra de título, oscura como el resto, con el atributo de modo oscuro del DWM.
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr ventana, int atributo, ref int valor, int tamano);

        private void BarraOscura()
        {
            int enOscuro = 1;
            try
            {
                // A non-zero return is an error HRESULT, so when attribute 20 fails the call is
                // retried with 19. The value 1 switches the dark mode on, and 4 is the byte size
                // of that int.
                if (DwmSetWindowAttribute(Handle, 20, ref enOscuro, 4) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref enOscuro, 4); // dwm de Windows 10
            }
            catch (DllNotFoundException) { }
        }
    }
}
