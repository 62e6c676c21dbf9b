/*
 * Shows a borderless pill-shaped bar with a status line, an optional recording tag and two
 * buttons, Chat and Finalizar, whose clicks are passed on as the PideChat and PideFinalizar
 * events. Recolocar measures the current text, lays out the buttons after it, sizes the form and
 * its rounded region, and places it at the top of the primary screen's working area. Grabando and
 * Reconectando change state and call Recolocar only when the value really changes. OnPaint draws
 * using the widths Recolocar stored, so every text change must go through Recolocar before the
 * next paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CybeLia
{
    //  La pildora por encima de todo.
    //  No roba el foco y se puede arrastrar.
    internal sealed class BarraSesion : Form
    {
        const string TextoGrabando = "Grabando";

        public event Action PideChat;
        public event Action PideFinalizar;

        string tecnico;
        bool grabando;
        bool reconectando;
        /// <summary>
        /// Both are set by Recolocar and read by OnPaint. anchoPrincipal is the width of the main
        /// line alone, and anchoTexto is that width plus the gap and the recording tag while
        /// recording.
        /// </summary>
        int anchoTexto;
        int anchoPrincipal;

        BotonPildora botonChat;
        BotonPildora botonFin;

        static int S(float px)
        {
            return Lumio.S(px);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080 | 0x08000000 | 0x00000008; // tool window + no activar + siempre encima
                return cp;
            }
        }

        public BarraSesion(string tecnico)
        {
            this.tecnico = tecnico;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Lumio.Negro;
            DoubleBuffered = true;
            Text = "CybeLia · Sesión activa";
            // Height is set before the first layout because button centring and the corner radius
            // (Height / 2) are derived from it.
            Height = S(52f);

            botonChat = new BotonPildora("Chat", false);
            botonChat.SobreNegro = true;
            botonChat.Height = S(34f);
            botonChat.AjustarAncho(S(76f));
            // The event is copied to a local before the null check, so a handler removed between
            // the check and the call cannot lead to a null call.
            botonChat.Click += delegate { var f = PideChat; if (f != null) f(); };

            botonFin = new BotonPildora("Finalizar", true);
            botonFin.SobreNegro = true;
            botonFin.Height = S(34f);
            botonFin.AjustarAncho(S(100f));
            botonFin.Click += delegate { var f = PideFinalizar; if (f != null) f(); };

            Controls.Add(botonChat);
            Controls.Add(botonFin);
            Recolocar();
        }

        public bool EstaGrabando { get { return grabando; } }

        string TextoPrincipal
        {
            // The text depends on reconectando, so toggling it needs a new measurement in
            // Recolocar.
            get { return reconectando ? "Reconectando con Telrara…" : tecnico + ", de Telrara, está viendo tu pantalla"; }
        }

        public void Recolocar()
        {
            Font fuente = Lumio.Fuente(9f, FontStyle.Bold);
            // It is measured with NoPadding, the same flag OnPaint draws with, so the layout and
            // the drawing agree.
            anchoPrincipal = TextRenderer.MeasureText(TextoPrincipal, fuente, Size.Empty, TextFormatFlags.NoPadding).Width;
            anchoTexto = anchoPrincipal;
            if (grabando)
            {
                // The extra 26 units match OnPaint, which puts the dot 12 units after the main
                // text and the tag 14 units after the dot.
                anchoTexto += S(26f) + TextRenderer.MeasureText(TextoGrabando, fuente, Size.Empty, TextFormatFlags.NoPadding).Width;
            }
            int xTexto = S(40f);
            // Example: if S returns its argument unchanged and the main text is 300 wide, not
            // recording, the buttons start at 40 + 300 + 18 = 358.
            int xBotones = xTexto + anchoTexto + S(18f);

            botonChat.Location = new Point(xBotones, (Height - botonChat.Height) / 2);
            botonFin.Location = new Point(botonChat.Right + S(8f), (Height - botonFin.Height) / 2);
            Width = botonFin.Right + S(9f);

            // A radius of half the height makes both ends full semicircles.
            using (var camino = Lumio.Redondeado(new RectangleF(0f, 0f, Width, Height), Height / 2f))
            {
                Region = new Region(camino);
            }

            Rectangle util = Screen.PrimaryScreen.WorkingArea;
            // The position is recomputed on every layout, so a bar the user has dragged jumps back
            // to the top centre whenever the state or text changes.
            Location = new Point(util.X + (util.Width - Width) / 2, util.Y + S(10f));
            Invalidate();
        }

        public void Grabando(bool si)
        {
            if (grabando != si)
            {
                grabando = si;
                Recolocar();
            }
        }

        public void Reconectando(bool si)
        {
            if (reconectando != si)
            {
                reconectando = si;
                Recolocar();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            int d = S(8f);
            Rectangle punto = new Rectangle(S(22f), (Height - d) / 2, d, d);
            if (reconectando)
            {
                // Math.Max keeps the ring at least 1 pixel wide even if the scaled width rounds to
                // 0.
                using (Pen anillo = new Pen(Lumio.Papel, Math.Max(1, S(1.5f))))
                {
                    g.DrawEllipse(anillo, punto);
                }
            }
            else
            {
                using (SolidBrush brocha = new SolidBrush(Lumio.Papel))
                {
                    g.FillEllipse(brocha, punto);
                }
            }

            Font fuente = Lumio.Fuente(9f, FontStyle.Bold);
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // The rectangle allows 4 units beyond the measured width as slack.
            TextRenderer.DrawText(g, TextoPrincipal, fuente, new Rectangle(S(40f), 0, anchoPrincipal + S(4f), Height), Lumio.Papel, flags);

            if (grabando)
            {
                int x = S(40f) + anchoPrincipal + S(12f);
                int r = S(6f);
                using (SolidBrush brocha = new SolidBrush(Lumio.Papel))
                {
                    g.FillEllipse(brocha, x, (Height - r) / 2, r, r);
                }
                TextRenderer.DrawText(g, TextoGrabando, fuente, new Rectangle(x + S(14f), 0, anchoTexto, Height), Lumio.Papel, flags);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                Nativo.ReleaseCapture();
                // Releasing capture and sending a non-client left-button-down on the caption hands
                // the press to Windows' own move loop, so the borderless bar can be dragged by its
                // background. The buttons are child controls with their own mouse handling, so
                // clicks on them do not start a drag.
                Nativo.SendMessage(Handle, Nativo.WM_NCLBUTTONDOWN, (IntPtr)Nativo.HTCAPTION, IntPtr.Zero);
            }
        }
    }
}
