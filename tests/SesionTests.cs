/*
 * Window-level tests of the session life cycle: showing the startup code, trying the servers in
 * turn, checking server messages, the consent window's accept and refuse paths, the guards on
 * inicio, losing and resuming the link, ending a session and closing the window. Each test drives
 * the window on the UI thread and reads private state by reflection, such as the window's estado
 * text, its barra and chat fields and the agent's fields, while the Telrara process acts as the
 * technician.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CybeLia.Tests
{
    public class SesionTests : Prueba
    {
        private string Estado { get { return Campo<string>(V, "estado"); } }
        private BarraSesion Barra { get { return Campo<BarraSesion>(V, "barra"); } }

        [Fact]
        public void Arranque_muestra_el_codigo_agrupado_y_espera()
        {
            Abrir();
            Hasta(() => Estado == "Esperando a que Telrara se conecte");
            string codigo = Campo<string>(V, "codigo");
            Assert.Matches("^[0-9]{9}$", codigo);
            // Agrupar is private and static, so it is invoked with a null target. E.g. 123456789
            // must show as 123 456 789.
            string visto = (string)typeof(VentanaPrincipal).GetMethod("Agrupar", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { codigo });
            Assert.Equal(codigo.Substring(0, 3) + " " + codigo.Substring(3, 3) + " " + codigo.Substring(6), visto);
        }

        [Fact]
        public void Sin_servidor_reintenta_con_el_siguiente_y_Cerrar_sale()
        {
            // The test assumes nothing listens on loopback ports 9 and 7. It waits for the client
            // to move to the second address, then back to the first.
            Programa.Servidores = new[] { "ws://127.0.0.1:9/agente", "ws://127.0.0.1:7/agente" };
            V = Ui(() => { var v = new VentanaPrincipal(); v.Show(); return v; });
            Hasta(() => Estado == "Sin conexión con Telrara. Reintentando…");
            Hasta(() => Programa.Servidor == "ws://127.0.0.1:7/agente");
            Hasta(() => Programa.Servidor == "ws://127.0.0.1:9/agente");
            // Outside a session Cerrar closes without asking, as the wait on IsDisposed shows.
            Pulsar(V, "Cerrar");
            Hasta(() => V.IsDisposed);
        }

        [Fact]
        public void Los_errores_y_codigos_del_servidor_se_comprueban()
        {
            Abrir();
            string token = A.Token;
            // The JSON carries a BEL escape and 300 x's. The expected state drops the control
            // character and keeps 'Mantenimiento ' (14 characters) plus 186 x's, 200 in all, then
            // an ellipsis.
            Srv.Tecnico("{\"t\":\"error\",\"mensaje\":\"Mantenimiento\\u0007 " + new string('x', 300) + "\"}");
            Hasta(() => Estado != null && Estado.StartsWith("Mantenimiento "));
            Assert.Equal("Mantenimiento " + new string('x', 186) + "…", Estado);

            // A code with letters is only logged. A six-digit code with a non-hex token is
            // accepted, but the token is dropped and A.Token becomes null.
            Srv.Tecnico("{\"t\":\"codigo\",\"codigo\":\"12ab56789\",\"token\":\"" + token + "\"}");
            Hasta(() => RegistroNuevo().Contains("Código no válido del servidor"));
            Srv.Tecnico("{\"t\":\"codigo\",\"codigo\":\"123456\",\"token\":\"no-es-hex\"}");
            Hasta(() => Campo<string>(V, "codigo") == "123456");
            Assert.Null(A.Token);
        }

        [Fact]
        public void Permitir_abre_la_sesion()
        {
            Sesion("Ana");
            Hasta(() => Ui(() => Barra.Visible));
            // TextoPrincipal is a non-public property, read on the UI thread.
            Assert.Equal("Ana, de Telrara, está viendo tu pantalla", Ui(() => typeof(BarraSesion).GetProperty("TextoPrincipal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Barra)));
            Assert.NotNull(Campo<VentanaChat>(V, "chat"));
            Assert.True(A.EnSesion);
            Assert.NotNull(Srv.Buscar(l => l.StartsWith("imagen: ")));
        }

        [Fact]
        public void No_permitir_Escape_cerrar_o_el_tiempo_responden_que_no()
        {
            Abrir();
            // Four ways to refuse: the button, Escape through OnKeyDown, closing the window, and
            // setting the segundos countdown to 1 so it runs out.
            Action<VentanaConsentimiento>[] formas =
            {
                p => Pulsar(p, "No permitir"),
                p => Ui(() => Llamar(p, "OnKeyDown", new KeyEventArgs(Keys.Escape))),
                p => Ui(() => p.Close()),
                p => Poner(p, "segundos", 1),
            };
            foreach (var forma in formas)
            {
                forma(Pedir("Ana"));
                Assert.Equal(false, Srv.Mensaje("respuesta")["aceptar"]);
                Hasta(() => Estado == "Has rechazado la conexión.");
                // Clearing estado keeps the next round's wait from matching the previous round's
                // text.
                Ui(() => Poner(V, "estado", ""));
            }
            Assert.False(A.EnSesion);
        }

        [Fact]
        public void Un_inicio_sin_permiso_valido_no_abre_sesion()
        {
            Abrir();
            // The connection is read again on each call, so each use gets the current one.
            Func<Conexion> con = () => Campo<Conexion>(A, "con");
            Srv.Tecnico("{\"t\":\"inicio\",\"tecnico\":\"Ana\"}");
            Hasta(() => RegistroNuevo().Contains("no ha pulsado «Permitir» en esta conexión"));

            // Calling AlResponderPermiso directly with the current connection sets up a permission
            // as if the person had clicked Permitir.
            Llamar(A, "AlResponderPermiso", con(), "Ana", true);
            Srv.Tecnico("{\"t\":\"inicio\",\"tecnico\":\"Luis\"}");
            Hasta(() => RegistroNuevo().Contains("no es el técnico al que se dio permiso"));

            Llamar(A, "AlResponderPermiso", con(), "Ana", true);
            // Moving permisoHasta one second into the past makes the permission expired.
            Poner(A, "permisoHasta", DateTime.UtcNow.AddSeconds(-1));
            Srv.Tecnico("{\"t\":\"inicio\",\"tecnico\":\"Ana\"}");
            Hasta(() => RegistroNuevo().Contains("el permiso ha caducado"));
            Assert.False(A.EnSesion);
            // No info within 300 ms means no session began.
            Assert.Null(Srv.Mensaje("info", 300));

            // Con permiso sí; y ya en sesión, ni otro «inicio» ni otra petición.
            Llamar(A, "AlResponderPermiso", con(), "Ana", true);
            Srv.Tecnico("{\"t\":\"inicio\",\"tecnico\":\"Ana\"}");
            Assert.NotNull(Srv.Mensaje("info"));
            Srv.Tecnico("{\"t\":\"inicio\",\"tecnico\":\"Ana\"}");
            Hasta(() => RegistroNuevo().Contains("(nueva): ya hay una sesión"));
            Srv.Tecnico("{\"t\":\"peticion\",\"tecnico\":\"Luis\"}");
            // Once in session, a new request must be answered with aceptar false at once and open
            // no consent window.
            Srv.Esperar(l => l.Contains("{\"t\":\"respuesta\",\"aceptar\":false}"));
            Assert.Null(Campo<VentanaConsentimiento>(V, "permiso"));
            Assert.True(A.EnSesion);
        }

        [Fact]
        public void Caida_del_enlace_reanuda_la_sesion_y_pasado_el_plazo_la_termina()
        {
            Sesion("Ana");
            var entradas = EntradasDesdeAhora();
            // Shift is held before the link is cut. While reconnecting, the bar shows
            // reconectando, the capture pauses (estado 1) and the held key is released.
            Srv.Tecnico("{\"t\":\"kd\",\"c\":\"ShiftLeft\"}");
            Srv.Tecnico("cortar");
            Hasta(() => Campo<bool>(Barra, "reconectando"));
            Assert.Equal(1, Campo<int>(A.Captura, "estado"));   // en pausa
            Hasta(() => entradas().Contains("teclado 0xa0 0x0 0x2"));
            // The reconnecting hola must carry the session token under reanudar.
            Assert.Equal(A.Token, Srv.Mensaje("hola")["reanudar"]);
            Hasta(() => A.EnSesion && !Campo<bool>(Barra, "reconectando"));

            // Al volver de la suspensión se rehace el enlace en el acto.
            A.AlReanudarSistema();
            Assert.Equal(A.Token, Srv.Mensaje("hola")["reanudar"]);
            Hasta(() => A.EnSesion);

            // With the server gone, reconnection cannot succeed. desconectadoDesde is moved 61 s
            // into the past so the deadline passes without waiting.
            Srv.Dispose();
            Hasta(() => Campo<bool>(A, "reconectando"));
            Poner(A, "desconectadoDesde", DateTime.UtcNow.AddSeconds(-61));
            Hasta(() => RegistroNuevo().Contains("Sesión terminada: Se ha perdido la conexión con Telrara."));
            Hasta(() => Barra == null && !A.EnSesion);
        }

        [Fact]
        public void Finalizar_o_tecnico_fuera_terminan_la_sesion()
        {
            Sesion("Ana");
            Pulsar(Barra, "Finalizar");
            Assert.NotNull(Srv.Mensaje("fin"));
            Hasta(() => Estado == "Has terminado la sesión." && Barra == null);
            // After Finalizar the window shows the agent's code again.
            Assert.Equal(A.Codigo, Campo<string>(V, "codigo"));

            Permitir("Luis");
            Srv.Tecnico("{\"t\":\"tecnico_fuera\"}");
            Hasta(() => Estado == "El técnico ha terminado la sesión." && Barra == null);
            Assert.False(A.EnSesion);
            // Capture state must be back to 0 once the technician leaves.
            Assert.Equal(0, Campo<int>(A.Captura, "estado"));
        }

        [Fact]
        public void Cerrar_en_sesion_pregunta_con_No_por_defecto_y_manda_fin()
        {
            Sesion("Ana");
            Thread.Sleep(1100);
            var cerrar = Botones(V).First(b => b.Text == "Cerrar");
            // The click is queued with BeginInvoke, so Ui returns while the modal message box
            // blocks inside the click handler.
            Ui(() => V.BeginInvoke((Action)cerrar.PerformClick));
            // The message box is found by its form type name among the open forms. An active
            // control of No means No has focus by default.
            var pregunta = Hasta(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")));
            Assert.Equal("No", Ui(() => pregunta.ActiveControl.Text));
            Pulsar(pregunta, "Yes");
            Assert.NotNull(Srv.Mensaje("fin"));
            Hasta(() => V.IsDisposed);
        }

        [Fact]
        public void Sin_navegador_la_privacidad_dice_donde_leerla()
        {
            Abrir();
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH points at a folder that does not exist, so no browser can be started. It is
            // restored in finally even if the call throws.
            Environment.SetEnvironmentVariable("PATH", "/nada");
            try { Ui(() => Llamar(V, "AbrirPrivacidad")); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Equal("No se ha podido abrir el navegador. La información está en soporte.example/#privacidad", Estado);
        }
    }
}
