/*
 * Runs a chat window that stays on top without taking focus, with a read-only history, a text
 * entry and buttons for sending a file or opening the file folder. Enviar sends the trimmed entry
 * through the agent only while it is in session, then echoes it. ElegirArchivo picks a file and
 * sends it on a background task. Every line of history goes through Anadir, which appends
 * formatted text, counts its length in blocks of one message or note each, and lets
 * RecortarHistorial drop whole old blocks once the total passes the limit. A user close only hides
 * the window; CerrarDeVerdad really closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CybeLia
{
    //  Chat dentro de la misma app: salen y entran
    //  mensajes, guarda historial, con marca de hora y abajo botones para
    //  mandar archivos. No se abre nada aparte.
    internal sealed class VentanaChat : Form
    {
        /// <summary>
        /// Trimming starts above this count and goes down to 90000 or below, so it does not run
        /// again on each of the next few messages.
        /// </summary>
        const int MaxHistorial = 120000;

        readonly Agente agente;
        readonly VentanaPrincipal principal;
        readonly RichTextBox historial;
        readonly TextBox entrada;
        readonly BotonPildora botonCarpeta;
        /// <summary>
        /// Holds the character length of each block, oldest first. Their sum follows largoHistorial
        /// until a trim resets that count from the control itself.
        /// </summary>
        readonly LinkedList<int> bloques = new LinkedList<int>();
        int largoHistorial;
        /// <summary>
        /// Only CerrarDeVerdad sets this flag. It tells OnFormClosing to let the close go through
        /// instead of hiding.
        /// </summary>
        bool cerrarDeVerdad;

        static int S(float px)
        {
            return Lumio.S(px);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        // Siempre encima por el estilo de la ventana: con TopMost, Windows Forms la activa al
        // crearla y se lleva el foco de lo que la persona está escribiendo.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000008; // siempre encima
                return cp;
            }
        }

        public VentanaChat(Agente agente, VentanaPrincipal principal, string tecnico)
        {
            this.agente = agente;
            this.principal = principal;

            Text = "Chat con " + tecnico + " (Telrara)";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Lumio.Papel;
            ClientSize = new Size(S(380f), S(480f));
            MinimumSize = new Size(S(300f), S(320f));

            Rectangle util = Screen.PrimaryScreen.WorkingArea;
            // Width and Height already include the frame here, because ClientSize was set above,
            // so the window sits 16 units inside the bottom-right corner.
            Location = new Point(util.Right - Width - S(16f), util.Bottom - Height - S(16f));

            Panel zona = new Panel();
            zona.Dock = DockStyle.Fill;
            zona.Padding = new Padding(S(18f), S(14f), S(12f), S(4f));
            zona.BackColor = Lumio.Papel;

            historial = new RichTextBox();
            historial.Dock = DockStyle.Fill;
            historial.ReadOnly = true;
            historial.BorderStyle = BorderStyle.None;
            historial.BackColor = Lumio.Papel;
            historial.ForeColor = Lumio.Texto;
            historial.Font = Lumio.Fuente(10f, FontStyle.Regular);
            historial.DetectUrls = false;
            historial.ScrollBars = RichTextBoxScrollBars.Vertical;
            zona.Controls.Add(historial);

            //  Parte de abajo: el texto que se escribe, los botones de archivos y Enviar.
            Panel abajo = new Panel();
            abajo.Dock = DockStyle.Bottom;
            // The 118-unit strip holds the entry row at y 12 and the file buttons at y 64.
            abajo.Size = new Size(ClientSize.Width, S(118f));
            abajo.BackColor = Lumio.Papel;

            BotonPildora botonEnviar = new BotonPildora("Enviar", true);
            botonEnviar.AjustarAncho(S(84f));
            botonEnviar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            botonEnviar.Location = new Point(ClientSize.Width - S(16f) - botonEnviar.Width, S(12f));

            Panel cajaTexto = new Panel();
            cajaTexto.BackColor = Lumio.Suave;
            cajaTexto.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The box fills the space from x 16 up to 8 units before Enviar. With its left and
            // right anchors it stretches on resize while Enviar stays pinned to the right.
            cajaTexto.Bounds = new Rectangle(S(16f), S(12f), botonEnviar.Left - S(8f) - S(16f), S(40f));

            entrada = new TextBox();
            entrada.BorderStyle = BorderStyle.None;
            entrada.BackColor = Lumio.Suave;
            entrada.ForeColor = Lumio.Texto;
            entrada.Font = Lumio.Fuente(10f, FontStyle.Regular);
            entrada.MaxLength = 10000;
            entrada.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // A borderless TextBox sits inside the coloured panel and is centred vertically in its
            // 40 units by its preferred height.
            entrada.Location = new Point(S(12f), (cajaTexto.Height - entrada.PreferredHeight) / 2);
            entrada.Width = cajaTexto.Width - S(24f);
            entrada.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // SuppressKeyPress keeps Enter from reaching the single-line box once it has
                    // been turned into a send.
                    e.SuppressKeyPress = true;
                    Enviar();
                }
            };
            cajaTexto.Controls.Add(entrada);
            // Clicking the padding around the entry puts the focus back in it.
            cajaTexto.Click += delegate { entrada.Focus(); };

            BotonPildora botonArchivo = new BotonPildora("Enviar archivo", false);
            botonArchivo.AjustarAncho(S(120f));
            botonArchivo.Location = new Point(S(16f), S(64f));

            botonCarpeta = new BotonPildora("Abrir carpeta", false);
            botonCarpeta.AjustarAncho(S(120f));
            botonCarpeta.Location = new Point(botonArchivo.Right + S(8f), S(64f));
            // The button stays hidden until MostrarCarpeta is called.
            botonCarpeta.Visible = false;

            botonEnviar.Click += delegate { Enviar(); };
            botonArchivo.Click += delegate { ElegirArchivo(); };
            botonCarpeta.Click += delegate
            {
                try
                {
                    // The folder is created first so Explorer has something to open even before
                    // any file arrives. Failures are only logged.
                    Directory.CreateDirectory(Archivos.Carpeta);
                    // The path is quoted so a path with spaces reaches Explorer as one argument.
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + Archivos.Carpeta + "\"");
                }
                catch (Exception ex)
                {
                    Registro.Error(ex);
                }
            };

            abajo.Controls.Add(cajaTexto);
            abajo.Controls.Add(botonEnviar);
            abajo.Controls.Add(botonArchivo);
            abajo.Controls.Add(botonCarpeta);

            Controls.Add(zona);
            Controls.Add(abajo);

            ActiveControl = entrada;
        }

        void Enviar()
        {
            string t = entrada.Text.Trim();
            if (t.Length == 0)
            {
                return;
            }
            // When there is no session a note is shown and the entry keeps its text, so the
            // message can be sent again later.
            if (!agente.EnSesion)
            {
                Nota("No hay conexión con Telrara ahora mismo.");
                return;
            }

            agente.EnviarChat(t);
            // The echo and the clearing happen only after EnviarChat returns. If it throws,
            // nothing is echoed and the text stays in the entry.
            Agregar("Tú", t, true);
            entrada.Clear();
        }

        void ElegirArchivo()
        {
            string ruta;
            using (OpenFileDialog dialogo = new OpenFileDialog())
            {
                dialogo.Title = "Elige el archivo que quieres mandar a Telrara";
                // Cancelling ends the method with nothing sent and no note. The path is read
                // before the dialog is disposed.
                if (dialogo.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                ruta = dialogo.FileName;
            }

            // The note is added on the UI thread before the task starts. A successful send adds no
            // further note here.
            Nota("Enviando «" + Path.GetFileName(ruta) + "»…");
            // The failure note goes through the main window rather than touching this form's
            // controls from a worker thread.
            Task.Run(async delegate
            {
                try
                {
                    await agente.Archivos.EnviarAlTecnico(ruta).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Registro.Error(ex);
                    principal.Nota("No se ha podido enviar el archivo.");
                }
            });
        }

        //  Un mensaje (de la consola o nuestro). Texto plano: sin etiquetas HTML.
        public void Agregar(string quien, string texto, bool propio)
        {
            // The header starts a new block and the body joins it (nuevoBloque false), so trimming
            // removes a message together with its header.
            Anadir(quien.ToUpperInvariant() + "  ·  " + DateTime.Now.ToString("HH:mm") + "\n",
                Lumio.Fuente(8f, FontStyle.Bold), Lumio.Gris, true);
            Anadir(Normalizar(texto) + "\n\n", Lumio.Fuente(10f, FontStyle.Regular), Lumio.Texto, false);
        }

        public void Nota(string texto)
        {
            // Each note is a block of its own.
            Anadir(Normalizar(texto) + "\n\n", Lumio.Fuente(9f, FontStyle.Italic), Lumio.Gris, true);
        }

        static string Normalizar(string s)
        {
            // Null becomes empty, and CRLF and lone CR both become LF. For example, "a\r\nb\rc"
            // becomes "a\nb\nc".
            return (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        }

        void Anadir(string texto, Font fuente, Color color, bool nuevoBloque)
        {
            // Collapsing the selection to the end and setting font and colour before AppendText
            // gives the appended text that format.
            historial.SelectionStart = historial.TextLength;
            historial.SelectionLength = 0;
            historial.SelectionFont = fuente;
            historial.SelectionColor = color;
            historial.AppendText(texto);

            // A block is also started when the list is empty, so the first append always has a
            // block to add to.
            if (nuevoBloque || bloques.Count == 0)
            {
                bloques.AddLast(0);
            }
            bloques.Last.Value += texto.Length;
            largoHistorial += texto.Length;

            RecortarHistorial();
            historial.ScrollToCaret();
        }

        //  Si se hace muy largo, se quitan los mensajes mas viejos para que no pese.
        void RecortarHistorial()
        {
            // At least two blocks are needed because the newest block is never removed, even when
            // it alone is over the limit.
            if (largoHistorial <= MaxHistorial || bloques.Count < 2)
            {
                return;
            }
            int quitar = 0;
            // Example: at 121000 characters with blocks of 40000, 50000 and 31000, only the first
            // is removed, leaving 81000.
            while (largoHistorial - quitar > 90000 && bloques.Count > 1)
            {
                quitar += bloques.First.Value;
                bloques.RemoveFirst();
            }
            if (quitar <= 0)
            {
                return;
            }
            try
            {
                // Math.Min keeps the selection inside the control if the counted lengths exceed
                // its real length. The count is then reset from the control.
                historial.Select(0, Math.Min(quitar, historial.TextLength));
                historial.SelectedText = "";
                largoHistorial = historial.TextLength;
            }
            catch (Exception ex)
            {
                Registro.Error(ex);
            }
            historial.SelectionStart = historial.TextLength;
        }

        public void MostrarCarpeta()
        {
            botonCarpeta.Visible = true;
        }

        public void MostrarSinActivar()
        {
            // Show is called only when the window is hidden. ShowWithoutActivation keeps it from
            // taking focus.
            if (!Visible)
            {
                Show();
            }
            // The window is not activated; the flash (title bar, as it has no taskbar button) is
            // the only cue to the user.
            Nativo.Parpadear(Handle);
        }

        public void CerrarDeVerdad()
        {
            // The flag is set before Close so that OnFormClosing lets this close through.
            cerrarDeVerdad = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close started by the user becomes a hide, which keeps the form and its
            // history for the next time it is shown. Other close reasons, and CerrarDeVerdad,
            // proceed normally.
            if (!cerrarDeVerdad && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
