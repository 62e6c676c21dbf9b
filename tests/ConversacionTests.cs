/*
 * Session tests of the two-way clipboard, chat, recording consent and administrator status, each
 * starting from a full session. Technician messages are written as JSON lines to the Telrara
 * process, and the client's replies are read back from its output with Srv.Mensaje.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CybeLia.Tests
{
    public class ConversacionTests : Prueba
    {
        [Fact]
        public void El_portapapeles_va_en_los_dos_sentidos()
        {
            Sesion("Ana");
            Srv.Tecnico("{\"t\":\"clip\",\"texto\":\"desde Telrara\"}");
            // The clipboard is read on the UI thread because clipboard access needs STA.
            Hasta(() => Ui(() => Clipboard.GetText()) == "desde Telrara");

            // Una copia aquí: Windows avisa con WM_CLIPBOARDUPDATE.
            Ui(() =>
            {
                Clipboard.SetText("copiado aquí");
                // The clipboard-update notification is delivered by calling the window's WndProc
                // directly through reflection with a built message, not by waiting for Windows to
                // post it.
                Llamar(V, "WndProc", Message.Create(V.Handle, Nativo.WM_CLIPBOARDUPDATE, IntPtr.Zero, IntPtr.Zero));
            });
            Assert.Equal("copiado aquí", Srv.Mensaje("clip")["texto"]);

            // En la sesión siguiente, la misma copia sale otra vez.
            A.Finalizar();
            // Permitir reuses the open window and connection, so no new hola is awaited before the
            // second session.
            Permitir("Luis");
            Ui(() => Llamar(V, "WndProc", Message.Create(V.Handle, Nativo.WM_CLIPBOARDUPDATE, IntPtr.Zero, IntPtr.Zero)));
            Assert.Equal("copiado aquí", Srv.Mensaje("clip")["texto"]);
        }

        [Fact]
        public void El_chat_va_en_los_dos_sentidos_y_sin_sesion_avisa()
        {
            Sesion("Ana");
            Srv.Tecnico("{\"t\":\"chat\",\"texto\":\"hola, soy Ana\"}");
            Hasta(() => Ui(() => Chat.Visible) && Historial(Chat).Contains("hola, soy Ana"));

            Ui(() => Campo<TextBox>(Chat, "entrada").Text = "buenas tardes");
            Pulsar(Chat, "Enviar");
            Assert.Equal("buenas tardes", Srv.Mensaje("chat")["texto"]);
            Assert.Contains("buenas tardes", Historial(Chat));

            A.Finalizar();
            // A chat window built by hand after the session ended. Sending from it must show the
            // offline notice and send nothing to the server.
            var fuera = Ui(() => { var c = new VentanaChat(A, V, "Ana"); c.Show(); return c; });
            Ui(() => Campo<TextBox>(fuera, "entrada").Text = "¿sigues ahí?");
            Pulsar(fuera, "Enviar");
            Assert.Contains("No hay conexión con Telrara ahora mismo.", Historial(fuera));
            // A 500 ms window instead of the default 10 s keeps this negative check short.
            Assert.Null(Srv.Mensaje("chat", 500));
            // Base Dispose closes only V, so this window is closed here.
            Ui(() => fuera.CerrarDeVerdad());
        }

        [Fact]
        public void Grabar_bloquea_la_entrada_pregunta_y_la_respuesta_sobrevive_a_una_caida()
        {
            Sesion("Ana");
            var entradas = EntradasDesdeAhora();
            // Shift is held before the recording request. Once the question opens, its release
            // line is expected, and a mouse move sent during the question must add no mouse line.
            Srv.Tecnico("{\"t\":\"kd\",\"c\":\"ShiftLeft\"}");
            Srv.Tecnico("{\"t\":\"grabar\"}");
            var pregunta = Hasta(() => Campo<VentanaConsentimiento>(V, "grabar"));
            Hasta(() => entradas().Contains("teclado 0xa0 0x0 0x2"));
            Srv.Tecnico("{\"t\":\"m\",\"x\":0.5,\"y\":0.5}");
            // Waiting for the protection delay also leaves time for an injected move to show up
            // before the check.
            EsperarProteccion();
            Assert.DoesNotContain(entradas(), l => l.StartsWith("raton"));
            Pulsar(pregunta, "Permitir");
            Assert.Equal(true, Srv.Mensaje("grabar_respuesta")["aceptar"]);
            Srv.Tecnico("{\"t\":\"m\",\"x\":0.5,\"y\":0.5}");
            Hasta(() => entradas().Any(l => l.StartsWith("raton")));

            // grabando on:true must set the bar's recording state and post the notice in the chat.
            Srv.Tecnico("{\"t\":\"grabando\",\"on\":true}");
            var barra = Campo<BarraSesion>(V, "barra");
            Hasta(() => barra.EstaGrabando && Historial(Chat).Contains("Telrara ha empezado a grabar la sesión."));

            // Respondida con el enlace caído, la respuesta sale al reanudar.
            Srv.Tecnico("{\"t\":\"grabar\"}");
            pregunta = Hasta(() => Campo<VentanaConsentimiento>(V, "grabar"));
            EsperarProteccion();
            // The answer is clicked only after EnSesion has gone false. It must then arrive as
            // grabar_respuesta false after the client's next hola.
            Srv.Tecnico("cortar");
            Hasta(() => !A.EnSesion, 5000);
            Pulsar(pregunta, "No permitir");
            Assert.NotNull(Srv.Mensaje("hola"));
            Assert.Equal(false, Srv.Mensaje("grabar_respuesta")["aceptar"]);
        }

        [Fact]
        public void Admin_ya_es_administrador()
        {
            // Outside an administrator or root account this assertion fails the test.
            Assert.True(Sistema.EsAdmin, "Esta prueba corre como administrador (root)");
            Sesion("Ana");
            Srv.Tecnico("{\"t\":\"admin\"}");
            Assert.Equal("ya", Srv.Mensaje("admin_estado")["estado"]);
        }
    }
}
