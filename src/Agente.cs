using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CybeLia
{
    // ==============================================================
    // AGENTE
    //
    // Lleva la conexión con Telrara, la sesión y los permisos.
    //
    // Un código por equipo. El agente se conecta sin más y Telrara le
    // da su código; el técnico lo escribe en la web.
    // Cuando hay técnico, se le pide permiso al usuario.
    //
    // Reglas de seguridad:
    //  - El permiso lo da el usuario y vale para una conexión: el agente
    //    comprueba que el «inicio» llega por la misma conexión en la que
    //    se aceptó, del mismo técnico y dentro del plazo.
    // ==============================================================
    internal sealed class Agente
    {
        public readonly VentanaPrincipal Ui;
        public readonly Captura Captura;
        public readonly Entrada Entrada = new Entrada();
        public readonly Archivos Archivos;

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private readonly object cerrojo = new object();
        private volatile Conexion con;
        private volatile Conexion abriendo;             // se está conectando (antes de saber si hay sesión)
        private volatile bool enSesion;                  // hay técnico conectado
        private volatile bool reconectando;             // la sesión sigue, pero el enlace se ha caído
        private volatile bool cerrando;
        private volatile bool enRelevo;
        private volatile bool entradaBloqueada;          // esperando el OK de «grabar»
        private volatile bool grabarAbierta;             // ya hay una ventana de «grabar» abierta
        private volatile bool grabacionPermitida;        // el usuario ha permitido la grabación

        // La invitación solo se manda hasta que el servidor da un código;
        // después ya no se vuelve a mandar al reconectar.
        private bool invitacionUsada;
        private string tokenRelevo;

        // Código con el que el técnico encuentra el equipo desde la web.
        public volatile string Codigo;

        // Token que da el servidor junto con el código; con él se reanuda
        // la sesión tras una caída del enlace.
        public volatile string Token;

        public volatile string Tecnico;

        // La sesión sobrevive a una caída del enlace: se guarda cuándo se cayó
        // y el temporizador que la da por perdida si no llega el «inicio».
        private DateTime desconectadoDesde;
        private System.Threading.Timer esperaReanudar;
        private const int ReanudarSesion = 1;
        private const int ReanudarRelevo = 2;
        private const int ReanudarAceptada = 3;

        // El permiso vive en el agente y vale para UNA conexión: el «inicio»
        // solo se acepta si llega por la conexión en la que el usuario pulsó
        // «Permitir», del mismo técnico y dentro del plazo.
        //
        // Si la conexión se cae después de aceptar y antes del «inicio», la
        // aceptación se recuerda un rato y se usa al reanudar en la siguiente.
        private int permisoConexion;
        private DateTime permisoHasta;
        private string permisoTecnico;
        private int reanudarConexion;
        private DateTime reanudarHasta;
        private string reanudarTecnico;
        private int reanudarTipo;
        private bool aceptadaSinInicio;
        private DateTime aceptadaHasta;
        private string aceptadaTecnico;

        private static readonly TimeSpan ValidezPermiso = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ValidezReanudar = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan GraciaServidor = TimeSpan.FromSeconds(60);

        private static readonly Task Hecho = Task.FromResult(0);

        // Respuesta a «grabar» dada mientras la sesión se reconectaba:
        // se envía al reanudar.
        private object respuestaGrabar;

        public Agente(VentanaPrincipal ui)
        {
            Ui = ui;
            Captura = new Captura(this);
            Archivos = new Archivos(this);
            // Tras un relevo, el token llega por la línea de órdenes.
            tokenRelevo = Programa.Reanudar;
        }

        public bool EnSesion { get { return enSesion && !reconectando; } }

        // ---------------------------------------------------- CONEXIÓN

        public void Arrancar()
        {
            // Task.Run takes BucleRed as a Func<Task> and unwraps the async loop, so the returned
            // task follows BucleRed itself and not just its first await.
            Task.Run(BucleRed);
        }

        /// <summary>
        /// Loops until Cerrar or a successful relevo sets «cerrando». Each pass runs one connection
        /// and then waits a backoff before the next attempt. An exception from a pass gives a flat
        /// 2 s wait, so the loop keeps going.
        /// </summary>
        private async Task BucleRed()
        {
            // Rota por la lista de servidores (Programa.Servidores): se pasa
            // al siguiente cuando no se ha podido conectar con el actual.
            int intentos = 0, iServidor = 0, espera;
            Random jitter = new Random();
            while (!cerrando)
            {
                bool bien = false;
                try
                {
                    // Mientras se hace el relevo a administrador no se reconecta.
                    while (enRelevo && !cerrando) await Task.Delay(200).ConfigureAwait(false);
                    if (cerrando) break;
                    // The modulo keeps the index inside the list even if Programa.Servidores has
                    // been replaced by a shorter array since the last pass.
                    string servidor = Programa.Servidores[iServidor % Programa.Servidores.Length];
                    bien = await UnaConexion(servidor, intentos).ConfigureAwait(false);
                    if (cerrando) break;
                    // A connection that got through resets the attempt count and stays on the same
                    // server. A failed one moves to the next server in the list and wraps at the
                    // end.
                    if (bien) intentos = 0; else iServidor = (iServidor + 1) % Programa.Servidores.Length;
                    intentos++;
                    // The jitter adds 0 to 299 ms, so the delay after attempt 3 without a session
                    // falls between 3000 and 3299 ms.
                    espera = TrasDesconexion(intentos) + jitter.Next(0, 300);
                }
                catch (Exception e)
                {
                    Registro.Error(e);
                    espera = 2000;
                }
                if (cerrando) break;
                await Task.Delay(espera).ConfigureAwait(false);
            }
        }

        // Abre una conexión, saluda y atiende los mensajes hasta que se cae.
        // Devuelve si se llegó a conectar.
        private async Task<bool> UnaConexion(string url, int intentos)
        {
            Programa.Servidor = url;
            Conexion c = new Conexion();
            // The handlers capture this particular Conexion. AlRecibirTexto and AlRecibirBinario
            // compare it with «con» so they can drop traffic from a connection that has already
            // been replaced.
            c.Texto += s => AlRecibirTexto(c, s);
            c.Binario += (d, n) => AlRecibirBinario(c, d, n);
            bool conectado = false;
            abriendo = c;
            try
            {
                try
                {
                    if (!enSesion)
                        Ui.EstadoConexion(intentos == 0 ? "Conectando con Telrara…" : "Sin conexión con Telrara. Reintentando…", Codigo == null);
                    await c.Conectar(new Uri(url)).ConfigureAwait(false);
                    conectado = true;
                    // If Cerrar ran during Conectar, the method returns at once without saying
                    // «hola». The finally block still cleans up.
                    if (cerrando) return true;
                    var hola = J("t", "hola", "version", "1.0.0", "equipo", Sistema.Equipo, "usuario", Sistema.Usuario,
                        "so", Sistema.SO, "admin", Sistema.EsAdmin);
                    // A resume token takes priority over the invitation. The invitation is sent
                    // only while no code has ever been received.
                    string reanudar = TokenParaReanudar(c);
                    if (reanudar != null) hola["reanudar"] = reanudar;
                    else if (Programa.Invitacion != null && !invitacionUsada) hola["invitacion"] = Programa.Invitacion;
                    await c.EnviarTexto(AJson(hola)).ConfigureAwait(false);
                    // «con» is set only after «hola» has gone out. Until then incoming messages
                    // are ignored, and EnviarSesion has nothing to send on.
                    con = c;
                    await c.BucleRecepcion().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Registro.Escribir("Conexión: " + e.GetBaseException().Message);
                }
            }
            finally
            {
                // ReferenceEquals guards against clearing a newer connection that has already
                // taken the field.
                if (object.ReferenceEquals(con, c)) con = null;
                if (object.ReferenceEquals(abriendo, c)) abriendo = null;
                // AlCaerConexion runs on every exit path, whether the connect failed, the link
                // dropped or the process is closing, so the permission state is always settled for
                // this connection's Id.
                AlCaerConexion(c);
                c.Dispose();
            }
            return conectado;
        }

        private void AlCaerConexion(Conexion c)
        {
            lock (cerrojo)
            {
                // Una aceptación de esta conexión que aún no tuvo «inicio» se
                // recuerda, con plazo, para reanudar en la siguiente conexión.
                if (permisoConexion == c.Id)
                {
                    // An acceptance is carried over only if no session was open and its 30 s
                    // permission had not run out. It then gets a fresh 60 s window
                    // (GraciaServidor) to be resumed on the next connection.
                    if (!enSesion && DateTime.UtcNow <= permisoHasta)
                    {
                        aceptadaSinInicio = true;
                        aceptadaHasta = DateTime.UtcNow + GraciaServidor;
                        aceptadaTecnico = permisoTecnico;
                    }
                    permisoConexion = 0;
                }
                // A resume that was allowed on this connection dies with it. The next connection
                // must call TokenParaReanudar again.
                if (reanudarConexion == c.Id) { reanudarConexion = 0; }
            }
            // Si el aviso de permiso seguía abierto, ya no sirve.
            if (!cerrando) Ui.CerrarPermiso();
        }

        // Decide, antes de reconectar, qué token manda al reanudar:
        //  - sesión: la sesión abierta que se ha caído.
        //  - relevo a administrador: el token que recibió el proceso nuevo.
        //  - aceptada: una aceptación del usuario que se quedó sin «inicio»
        //    porque la conexión se cayó.
        private string TokenParaReanudar(Conexion c)
        {
            lock (cerrojo)
            {
                // Any earlier resume allowance is cleared first, so at most one connection at a
                // time can resume.
                reanudarConexion = 0;
                DateTime ahora = DateTime.UtcNow;
                if (enSesion && Token != null)
                {
                    PermitirReanudar(c, ahora, Tecnico, ReanudarSesion);
                    return Token;
                }
                if (tokenRelevo != null)
                {
                    PermitirReanudar(c, ahora, null, ReanudarRelevo);
                    return tokenRelevo;
                }
                if (aceptadaSinInicio)
                {
                    aceptadaSinInicio = false;
                    // A stored acceptance is consumed on the first reconnect whether or not it is
                    // still valid, so it can never be offered twice.
                    if (ahora <= aceptadaHasta && Token != null)
                    {
                        PermitirReanudar(c, ahora, aceptadaTecnico, ReanudarAceptada);
                        return Token;
                    }
                }
                return null;
            }
        }

        private void PermitirReanudar(Conexion c, DateTime ahora, string tecnico, int tipo)
        {
            reanudarConexion = c.Id;
            reanudarHasta = ahora + ValidezReanudar;
            reanudarTecnico = tecnico;
            reanudarTipo = tipo;
        }

        // Qué hacer cuando el vínculo se cae:
        //  - con sesión, dentro del plazo de gracia: se pausa la captura y se
        //    avisa de que se está reconectando
        //  - con sesión, pasado el plazo: se da por cerrada
        //  - sin sesión: se avisa de que no hay conexión
        private int TrasDesconexion(int intentos)
        {
            bool pedir = false, cerrar = false;
            lock (cerrojo)
            {
                if (enSesion)
                {
                    // «desconectadoDesde» is set only on the first drop. Later failed attempts
                    // measure from that moment, not from the latest one.
                    if (!reconectando) { reconectando = true; desconectadoDesde = DateTime.UtcNow; }
                    Captura.Pausar();
                    Entrada.LiberarTodo();
                    // With the 60 s grace, a session lost at t=0 keeps retrying every second and
                    // is closed on the first attempt after t=60 s.
                    if (DateTime.UtcNow - desconectadoDesde > GraciaServidor) cerrar = true;
                    else pedir = true;
                }
            }
            // While a session is waiting to resume, the code and status are left alone, and
            // retries run every 1 s plus jitter.
            if (pedir) { Ui.Reconectando(true); return 1000; }
            if (cerrar) TerminarSesionLocal("Se ha perdido la conexión con Telrara.");
            Codigo = null;
            Ui.EstadoConexion("Sin conexión con Telrara. Reintentando…", true);
            // The backoff grows 1 s per attempt and caps at 5 s. Attempt 2 waits 2000 ms, and
            // attempt 9 waits 5000 ms.
            return Math.Min(intentos, 5) * 1000;
        }

        // El equipo vuelve de la suspensión: la conexión TCP pudo quedar muerta
        // sin que nadie lo sepa; se cierra entera para forzar la reconexión
        public void AlReanudarSistema()
        {
            Registro.Escribir("El equipo vuelve de la suspensión: se rehace la conexión");
            // Aborting both the live and the opening connection makes BucleRecepcion or Conectar
            // end, so BucleRed reconnects right away.
            var c = con; if (c != null) c.Abortar();
            var a = abriendo; if (a != null) a.Abortar();
            Captura.ForzarCompleta(true);
        }

        // ---------------------------------------------------- datos que llegan

        private void AlRecibirTexto(Conexion c, string s)
        {
            // Messages from any connection other than the current one are dropped, including late
            // ones from a link already replaced.
            if (!object.ReferenceEquals(c, con)) return;
            Dictionary<string, object> m;
            // One JavaScriptSerializer instance is shared, so every use goes through a lock on it,
            // here and in AJson.
            try { lock (Json) m = Json.DeserializeObject(s) as Dictionary<string, object>; }
            catch (Exception) { Registro.Escribir("Mensaje no válido del servidor (" + s.Length + " caracteres)"); return; }
            if (m == null) return;
            string t = Str(m, "t");
            if (t == null) return;

            switch (t)
            {
                case "codigo": AlRecibirCodigo(c, m); return;
                case "peticion": AlRecibirPeticion(c, Nombre(Str(m, "tecnico")));
                    return;
                case "inicio": AlRecibirInicio(c, Nombre(Str(m, "tecnico")), Bool(m, "reanudada")); return;
                case "tecnico_fuera": AlSalirTecnico(); return;
                case "error":
                    string ms = Recortar(Limpio(Str(m, "mensaje"), false), 200);
                    Ui.EstadoConexion(string.IsNullOrEmpty(ms) ? "Error del servidor." : ms, false);
                    return;
            }

            // El resto solo se atiende dentro de una sesión aceptada.
            if (!EnSesion) return;
            OrdenDeSesion(t, m);
        }

        private void AlRecibirBinario(Conexion c, byte[] datos, int largo)
        {
            // The first byte tags the payload. Only tag 2 is handled, and an empty frame is
            // ignored.
            if (!object.ReferenceEquals(c, con) || !EnSesion || largo < 1) return;
            // 2: datos de un archivo
            if (datos[0] == 2) Archivos.Datos(datos, largo);
        }

        // ---------------------------------------------------- mensajes de control

        // El servidor da el código del equipo y el token para reanudar.
        private void AlRecibirCodigo(Conexion c, Dictionary<string, object> m)
        {
            string cod = Str(m, "codigo"), nuevo = Str(m, "token");
            // The code must be 6 to 12 ASCII digits. Anything else is logged and leaves the
            // current code and token untouched.
            if (cod == null || !Regex.IsMatch(cod, "^[0-9]{6,12}$"))
            { Registro.Escribir("Código no válido del servidor"); return; }
            bool reanudando;
            lock (cerrojo)
            {
                Codigo = cod;
                // A token outside 16 to 256 hex characters is stored as null, and that disables
                // resuming and the administrator relay.
                Token = nuevo != null && Regex.IsMatch(nuevo, "^[0-9A-Fa-f]{16,256}$") ? nuevo : null;
                // El token del relevo ya se ha usado.
                tokenRelevo = null; Programa.Reanudar = null;
                // La invitación ya no se vuelve a mandar.
                invitacionUsada = true;
                // A code received during a reconnect means the server took the resume request. The
                // code is not shown again, and a «inicio» is awaited instead.
                reanudando = enSesion && reconectando;
                // Si se está reanudando y el servidor no manda el «inicio»
                // en 5 s, la sesión se da por terminada.
                if (reanudando)
                {
                    if (esperaReanudar != null) esperaReanudar.Dispose();
                    // This is a one-shot 5 s timer. It ends the session only if the same
                    // connection is still current and the session is still reconnecting. A later
                    // code replaces the timer.
                    esperaReanudar = new System.Threading.Timer(delegate
                    {
                        try { if (object.ReferenceEquals(con, c) && reconectando) TerminarSesionLocal("La sesión ha terminado."); }
                        catch (Exception e) { Registro.Error(e); }
                    }, null, 5000, Timeout.Infinite);
                }
            }
            if (!reanudando) Ui.MostrarCodigo(cod);
        }

        private void AlRecibirPeticion(Conexion c, string tecnico)
        {
            // A second technician is refused automatically while a session is open, and the user
            // is not asked.
            if (enSesion)
            {
                Registro.Escribir("Petición ignorada: ya hay una sesión en este equipo");
                EnviarPor(c, J("t", "respuesta", "aceptar", false));
                return;
            }

            // A new request cancels any earlier acceptance, pending or carried over, before the
            // user is asked again.
            lock (cerrojo) { permisoConexion = 0; aceptadaSinInicio = false; }

            Ui.PedirPermiso(tecnico, delegate(bool ok)
            {
                AlResponderPermiso(c, tecnico, ok);
            });
        }

        // El permiso solo vale para la conexión que lo pidió y dura poco.
        private void AlResponderPermiso(Conexion c, string tecnico, bool ok)
        {
            // An answer given after the connection changed or closed is dropped without being
            // sent. It could not match the «inicio» check anyway.
            if (!object.ReferenceEquals(c, con) || !c.Abierta)
            {
                Registro.Escribir("Respuesta al permiso descartada: la conexión ya no es la misma");
                return;
            }
            lock (cerrojo)
            {
                // Permission is recorded only for «Permitir» while no session is open. A refusal
                // clears any earlier one.
                if (ok && !enSesion)
                {
                    permisoConexion = c.Id;
                    permisoHasta = DateTime.UtcNow + ValidezPermiso;
                    permisoTecnico = tecnico;
                }
                else permisoConexion = 0;
            }
            Registro.Escribir(ok ? "El usuario permite la conexión" : "El usuario rechaza la conexión");
            EnviarPor(c, J("t", "respuesta", "aceptar", ok));
            Ui.EstadoConexion(ok ? "Conectando con " + tecnico + "…" : "Has rechazado la conexión.", false);
        }

        // Sin «inicio» aceptado no hay sesión. Dos caminos:
        //  - nueva: el usuario pulsó «Permitir» en esta misma conexión, para
        //    este técnico, y el permiso no ha caducado.
        //  - reanudada: esta conexión mandó en el «hola» un token para reanudar.
        private void AlRecibirInicio(Conexion c, string tecnico, bool reanudada)
        {
            string porque = null;
            object grabar = null;
            bool relevo = false;
            lock (cerrojo)
            {
                DateTime ahora = DateTime.UtcNow;
                if (!reanudada)
                {
                    if (enSesion) porque = "ya hay una sesión";
                    else if (permisoConexion != c.Id) porque = "el usuario no ha pulsado «Permitir» en esta conexión";
                    else if (ahora > permisoHasta) porque = "el permiso ha caducado";
                    else if (tecnico != permisoTecnico) porque = "no es el técnico al que se dio permiso";
                    // A new «inicio» uses up the permission whether it is accepted or refused, so
                    // one click allows at most one session.
                    permisoConexion = 0;
                }
                else
                {
                    if (reanudarConexion != c.Id) porque = "no había una sesión aceptada que reanudar";
                    else if (ahora > reanudarHasta) porque = "la reanudación ha caducado";
                    else
                    {
                        // A session resume needs the session still open and reconnecting. Relevo
                        // and aceptada resumes need no session open.
                        if (reanudarTipo == ReanudarSesion && (!enSesion || !reconectando)) porque = "la sesión ya no está pendiente de reanudar";
                        else if (reanudarTipo != ReanudarSesion && enSesion) porque = "ya hay una sesión";
                        else if (reanudarTecnico != null && tecnico != reanudarTecnico) porque = "no es el técnico de la sesión";
                    }
                    // This is read before «reanudarConexion» is cleared and is used only on the
                    // accept path, to report admin status.
                    relevo = reanudarTipo == ReanudarRelevo;
                    reanudarConexion = 0;
                }
                if (porque == null)
                {
                    if (esperaReanudar != null) { esperaReanudar.Dispose(); esperaReanudar = null; }
                    aceptadaSinInicio = false;
                    // Recording and input-lock state is reset only for a new session. A resumed
                    // one keeps what the technician asked for before the drop.
                    if (!enSesion)
                    {
                        // Si ya había sesión, reanudar no abre nada: el
                        // bloqueo y el permiso de grabar los pidió el técnico antes.
                        entradaBloqueada = false; grabarAbierta = false; grabacionPermitida = false; respuestaGrabar = null;
                    }
                    Tecnico = tecnico;
                    enSesion = true;
                    reconectando = false;
                    // A recording answer given during the drop is taken under the lock and sent
                    // once the session is back.
                    grabar = respuestaGrabar; respuestaGrabar = null;
                    Captura.Iniciar();  //la captura arranca aquí, con los datos ya válidos, y no antes
                }
            }
            if (porque != null) { Registro.Escribir("«inicio» ignorado (" + (reanudada ? "reanudada" : "nueva") + "): " + porque); return; }
            Registro.Escribir(reanudada ? "Sesión reanudada" : "Sesión iniciada");
            Ui.SesionIniciada(tecnico, reanudada);
            EnviarInfo();
            // Si se respondió a «grabar» mientras la sesión se reconectaba,
            // la respuesta se envía ahora.
            if (grabar != null) EnviarSesion(J("t", "grabar_respuesta", "aceptar", (bool)grabar));
            // El relevo vuelve de verdad como administrador: al técnico se
            // le dice ya, para no esperar a que se escriba algo.
            if (relevo && Sistema.EsAdmin) EnviarSesion(J("t", "admin_estado", "estado", "ya"));
        }

        // El técnico deja la sesión en la web o la pestaña se cierra sin decirlo.
        private void AlSalirTecnico()
        {
            Ui.CerrarPermiso();
            lock (cerrojo) { permisoConexion = 0; aceptadaSinInicio = false; }
            if (enSesion) TerminarSesionLocal("El técnico ha terminado la sesión.");
            else if (Codigo != null) Ui.MostrarCodigo(Codigo);
        }

        // ---------------------------------------------------- sesión

        private void OrdenDeSesion(string t, Dictionary<string, object> m)
        {
            switch (t)
            {
                case "ack": Captura.Ack(); return;

                // Entrada: ratón y teclado
                case "m": case "md": case "mu": case "w":
                case "kd": case "ku": case "combo": case "texto": case "liberar":
                    OrdenDeEntrada(t, m);
                    return;

                case "clip":
                    string cl = Str(m, "texto");
                    // The clipboard is limited to 1 048 576 UTF-16 characters, the same limit used
                    // for outgoing clipboard text.
                    if (cl != null && cl.Length <= 1048576) Ui.PonerPortapapeles(cl);
                    return;

                case "calidad":
                    Captura.Configurar(Int(m, "q", 70), Num(m, "escala", 1));
                    return;

                case "pantalla":
                    if (!Captura.CambiarPantalla(Int(m, "i", 0)))
                        Registro.Escribir("Monitor pedido que no existe");
                    EnviarInfo();
                    return;

                case "refrescar":
                    Captura.ForzarCompleta(true);
                    return;

                case "chat":
                    string txt = Recortar(Limpio(Str(m, "texto"), true), 20000);
                    if (string.IsNullOrEmpty(txt)) return;
                    Ui.ChatRecibido(Tecnico, txt);
                    return;

                case "fi": Archivos.Inicio(Int(m, "id", 0), Str(m, "nombre"), Long(m, "tam", -1)); return;
                case "ff": Archivos.Fin(Int(m, "id", 0)); return;

                case "admin": PedirAdmin(); return;

                case "grabar": PedirGrabar(); return;

                case "grabando":
                    // Si la señal llega sin que el usuario haya permitido
                    // grabar, se avisa igual y se deja constancia en el registro.
                    {
                        bool on = Bool(m, "on");
                        // The indicator is shown even without prior permission. Only the log entry
                        // differs.
                        if (on && !grabacionPermitida) Registro.Escribir("Aviso de grabación sin permiso previo del usuario (se le muestra igual)");
                        Ui.Grabando(on);
                    }
                    return;
            }
        }

        private void OrdenDeEntrada(string t, Dictionary<string, object> m)
        {
            lock (cerrojo)
            {
                // The check runs under «cerrojo» so input cannot slip in between PedirGrabar
                // setting the lock and the dialog being shown.
                if (!EnSesion || entradaBloqueada) return;

                switch (t)
                {
                    case "m":
                        Entrada.Mover(Num(m, "x", double.NaN), Num(m, "y", double.NaN), Captura.Area);
                        break;
                    case "md": Entrada.Boton(Int(m, "b", -1), true, Num(m, "x", double.NaN), Num(m, "y", double.NaN), Captura.Area); break;
                    case "mu": Entrada.Boton(Int(m, "b", -1), false, Num(m, "x", double.NaN), Num(m, "y", double.NaN), Captura.Area); break;
                    case "w": Entrada.Rueda(Int(m, "dy", 0), Int(m, "dx", 0)); break;
                    case "kd": Entrada.Tecla(Str(m, "c"), true); break;
                    case "ku": Entrada.Tecla(Str(m, "c"), false); break;
                    case "combo": Entrada.Combo(StrLista(m, "teclas")); break;
                    case "texto": Entrada.Texto(Str(m, "s")); break;
                    case "liberar": Entrada.LiberarTodo(); break;
                }
            }
        }

        public void TerminarSesionLocal(string motivo)
        {
            lock (cerrojo)
            {
                // This is idempotent. A second call, for example from the resume timer after the
                // user ended the session, does nothing.
                if (!enSesion) return;
                enSesion = false;
                reconectando = false;
                entradaBloqueada = false;
                grabarAbierta = false;
                grabacionPermitida = false; respuestaGrabar = null;
                reanudarConexion = 0;
                // A half-finished acceptance must not carry over into another session.
                permisoConexion = 0;  //una aceptación a medias no puede caducar sobre la otra sesión
                aceptadaSinInicio = false;
                if (esperaReanudar != null) { esperaReanudar.Dispose(); esperaReanudar = null; }
                Captura.Detener();
                Entrada.LiberarTodo();
            }
            Archivos.CancelarTodo();
            Registro.Escribir("Sesión terminada: " + motivo);
            Ui.SesionTerminada(motivo, Codigo);
        }

        public void Finalizar()
        {
            // On a reconnecting session «fin» is not sent, because EnSesion is false, but the
            // local session still ends.
            if (!enSesion) return;
            var c = con;
            if (c != null && EnSesion) EnviarPor(c, J("t", "fin"));
            TerminarSesionLocal("Has terminado la sesión.");
        }

        public void Cerrar()
        {
            if (cerrando) return;
            cerrando = true;
            // This is read before the lock clears «enSesion», so «fin» is sent only if a session
            // was actually live.
            bool habiaSesion = EnSesion;
            var c = con; var a = abriendo;
            lock (cerrojo)
            {
                enSesion = false;
                reconectando = false;   //las cuentas de una sesión no viven en la otra
                entradaBloqueada = false;
                if (esperaReanudar != null) { esperaReanudar.Dispose(); esperaReanudar = null; }
                Captura.Detener();
                Entrada.LiberarTodo();
            }
            Archivos.CancelarTodo();
            Task t = Task.Run(delegate
            {
                try
                {
                    // Sending «fin» and closing run on a worker with bounded waits (1 s to send, 3
                    // s in total), so closing never hangs on a dead link.
                    if (habiaSesion && c != null) c.EnviarTexto(AJson(J("t", "fin"))).Wait(1000);
                    if (c != null) c.Cerrar();
                    if (a != null && !object.ReferenceEquals(a, c)) a.Abortar();
                }
                catch (Exception e) { Registro.Error(e); }
            });
            try { t.Wait(3000); }
            catch { /* salimos igualmente */ }
        }

        // ---------------------------------------------------- salida

        public void EnviarInfo()
        {
            if (!EnSesion) return;
            try { EnviarSesion(Sistema.Info(Captura.Pantalla)); }
            catch (Exception e) { Registro.Error(e); }
        }

        // El técnico reinicia como administrador. Primero se le avisa del
        // «pedido» y después del «relevo»; luego se lanza el proceso nuevo.
        private void PedirAdmin()
        {
            // Already running as administrator, nothing is restarted, and the technician is told
            // so right away.
            if (Sistema.EsAdmin) { EnviarSesion(J("t", "admin_estado", "estado", "ya")); return; }
            if (enRelevo) return;
            Conexion c = con; string token = Token;
            if (c == null || token == null) { EnviarSesion(J("t", "admin_estado", "estado", "error")); return; }
            // «enRelevo» is set before the task starts, so BucleRed stops reconnecting once Relevo
            // closes the connection.
            enRelevo = true;
            Task.Run(delegate
            {
                try { Relevo(c, token); }
                catch (Exception e) { Registro.Error(e); enRelevo = false; }
            });
        }

        private void Relevo(Conexion c, string token)
        {
            string estado = "error"; bool ok = false;
            try
            {
                // «pedido» and «relevo» go out before the close, each waiting up to 1.5 s, so the
                // server knows the drop is intentional.
                c.EnviarTexto(AJson(J("t", "admin_estado", "estado", "pedido"))).Wait(1500);
                c.EnviarTexto(AJson(J("t", "relevo"))).Wait(1500);
                lock (cerrojo) { Captura.Pausar(); Entrada.LiberarTodo(); }
                c.Cerrar();
                // El proceso nuevo se conecta al mismo servidor y reanuda
                // con el token («--reanudar»).
                var arranque = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "--servidor \"" + Programa.Servidor + "\" --reanudar " + token);
                arranque.Verb = "runas";
                arranque.UseShellExecute = true;
                Process.Start(arranque);
                ok = true;
            }
            catch (Win32Exception e)
            {
                // The code treats native error 1223 from the elevation prompt as cancelled by the
                // user. Every other error is reported as «error».
                estado = e.NativeErrorCode == 1223 ? "cancelado" : "error";
                Registro.Escribir("Reinicio como administrador: " + estado + " (" + e.NativeErrorCode + ")");
            }
            catch (Exception e) { Registro.Error(e); }
            if (ok)
            {
                Registro.Escribir("Relevo al proceso de administrador");
                // «cerrando» stops BucleRed for good. This process is handing over and exits
                // without asking.
                cerrando = true;
                lock (cerrojo) { enSesion = false; reconectando = false; Captura.Detener(); Entrada.LiberarTodo(); }
                Archivos.CancelarTodo();
                Ui.SalirSinPreguntar();
                return;
            }
            enRelevo = false;   // el proceso actual sigue y se puede volver a probar
            // Espera a que la sesión se reanude (o termine)
            for (int i = 0; i < 75 && !EnSesion && enSesion && !cerrando; i++) Thread.Sleep(200);
            if (EnSesion) EnviarSesion(J("t", "admin_estado", "estado", estado));
        }

        // El permiso de grabar es del usuario, uno por petición. Telrara no
        // lo da por hecho: mientras no diga que sí no se graba.
        private void PedirGrabar()
        {
            lock (cerrojo)
            {
                if (!EnSesion) return;
                // Ya hay una ventana abierta para la misma petición: no se repite.
                if (grabarAbierta) { Registro.Escribir("Petición de grabación repetida: ya está la ventana abierta"); return; }
                grabarAbierta = true;
                // Technician input is blocked and held keys are released until the user answers.
                entradaBloqueada = true;
                Entrada.LiberarTodo();
            }
            Registro.Escribir("Petición de grabación");
            Ui.PedirGrabar(Tecnico, delegate(bool ok) { AlResponderGrabar(ok); });
        }

        private void AlResponderGrabar(bool ok)
        {
            bool enSesionAbierta;
            lock (cerrojo)
            {
                // If «grabarAbierta» was cleared, the session ended while the dialog was open, so
                // the answer is ignored.
                if (!grabarAbierta) return;     //la sesión ha terminado o la ventana se ha cerrado sola
                grabarAbierta = false;
                entradaBloqueada = false;
                if (ok) grabacionPermitida = true;
                enSesionAbierta = EnSesion;
                // Si la sesión se está reconectando, la respuesta se guarda
                // y se envía al reanudar.
                if (!enSesionAbierta && enSesion) respuestaGrabar = ok;
            }
            Registro.Escribir(ok ? "Grabación permitida" : "Grabación no permitida");
            if (enSesionAbierta) EnviarSesion(J("t", "grabar_respuesta", "aceptar", ok));
            Ui.Nota(ok ? "Has permitido que Telrara grabe la sesión. Verás «Grabando» arriba mientras dure." : "No has permitido grabar la sesión.");
        }

        private static Task EnviarPor(Conexion c, Dictionary<string, object> m)
        {
            if (c == null) return Hecho;
            return c.EnviarTexto(AJson(m));
        }

        public Task EnviarSesion(Dictionary<string, object> m)
        {
            var c = con;
            if (c == null || !EnSesion) return Hecho;
            return c.EnviarTexto(AJson(m));
        }

        public Task EnviarImagen(byte[] datos, int largo)
        {
            var c = con;
            if (c == null || !EnSesion) return Hecho;
            return c.EnviarBinario(datos, largo);
        }

        public Conexion ConexionDeSesion { get { var c = con; return EnSesion ? c : null; } }

        // ---------------------------------------------------- chat y portapapeles

        public void EnviarChat(string texto)
        {
            if (EnSesion && !string.IsNullOrWhiteSpace(texto))
                EnviarSesion(J("t", "chat", "texto", texto));
        }

        public void EnviarPortapapeles(string texto)
        {
            if (EnSesion && texto != null && texto.Length <= 1048576)
                EnviarSesion(J("t", "clip", "texto", texto));
        }

        // ---------------------------------------------------- JSON y valores

        public static string AJson(Dictionary<string, object> m)
        {
            lock (Json) return Json.Serialize(m);
        }

        /// <summary>
        /// The arguments are key/value pairs. An odd trailing argument is ignored. Keys must be
        /// strings, or the cast throws.
        /// </summary>
        public static Dictionary<string, object> J(params object[] kv)
        {
            var m = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) m[(string)kv[i]] = kv[i + 1];
            return m;
        }

        private static string Str(Dictionary<string, object> m, string k)
        {
            object v;
            if (!m.TryGetValue(k, out v) || v == null) return null;
            var s = v as string;
            if (s != null) return s;
            // Un número donde se espera texto se acepta como texto
            if (v is int || v is long || v is decimal || v is double)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            return null;
        }

        private static double Num(Dictionary<string, object> m, string k, double def)
        {
            object v;
            // Booleans are rejected so that true cannot become 1.
            if (!m.TryGetValue(k, out v) || v == null || v is bool) return def;
            try
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // NaN and infinities give the default, so a coordinate that does not parse stays
                // NaN for Entrada.
                return double.IsNaN(d) || double.IsInfinity(d) ? def : d;
            }
            catch { return def; }
        }

        private static int Int(Dictionary<string, object> m, string k, int def)
        {
            double d = Num(m, k, def);
            // Evita desbordes (int.Max + 1) al convertir un número fuera de rango
            if (d >= int.MaxValue) return int.MaxValue;
            if (d <= int.MinValue) return int.MinValue;
            return (int)Math.Round(d);
        }

        private static long Long(Dictionary<string, object> m, string k, long def)
        {
            double d = Num(m, k, def);
            if (d >= long.MaxValue) return long.MaxValue;
            if (d <= long.MinValue) return long.MinValue;
            return (long)Math.Round(d);
        }

        private static bool Bool(Dictionary<string, object> m, string k)
        {
            object v; return m.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        private static string[] StrLista(Dictionary<string, object> m, string k)
        {
            object v; var res = new List<string>();
            if (m.TryGetValue(k, out v) && v is System.Collections.IEnumerable)
                foreach (var o in (System.Collections.IEnumerable)v)
                { var s = o as string; if (s != null && res.Count < 8) res.Add(s); }
            return res.ToArray();
        }

        public static string Nombre(string s)
        {
            s = Limpio(s, false);
            if (s != null) s = Regex.Replace(s, @"\s+", " ").Trim();
            s = Recortar(s, 60);
            // A name that is empty after cleaning becomes "Telrara".
            return string.IsNullOrEmpty(s) ? "Telrara" : s;
        }

        // Quita los caracteres de control y de formato y los separadores de
        // línea y párrafo. Con «saltos» se dejan los saltos de línea y los
        // tabuladores.
        public static string Limpio(string s, bool saltos)
        {
            if (s == null) return null;
            // CRLF and lone CR become LF before filtering, so each line break counts as one
            // character.
            if (saltos) s = s.Replace("\r\n", "\n").Replace('\r', '\n'); //fuera avances sueltos: ventana y registro cuentan un salto solo
            var res = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (saltos && (c == '\n' || c == '\t')) { res.Append(c); continue; }
                var cat = char.GetUnicodeCategory(c);
                if (cat != UnicodeCategory.Control && cat != UnicodeCategory.Format &&
                    cat != UnicodeCategory.LineSeparator && cat != UnicodeCategory.ParagraphSeparator) res.Append(c);
            }
            return res.ToString();
        }

        public static string Recortar(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            // No cortar en medio de un par suplente.
            int i = max;
            // If the cut would split a surrogate pair, one character fewer is kept. With max 60
            // and a high surrogate at index 59, 59 characters plus "…" are returned.
            if (i > 0 && char.IsHighSurrogate(s[i - 1])) i--;
            return s.Substring(0, i) + "…";
        }
    }
}
