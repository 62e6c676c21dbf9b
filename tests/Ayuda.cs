/*
 * Shared test support: Telrara runs a separate dotnet process on a free loopback port, collects
 * each line of its standard output and lets tests write technician commands to its standard input
 * and wait for matching lines. Prueba, the base of the window tests, sets the CYBELIA_ENTRADAS and
 * CYBELIA_EXPLORADOR files once, runs one STA thread with a message loop that every test reaches
 * through Ui, and opens VentanaPrincipal against this test's Telrara URL. Reflection helpers read
 * and write non-public fields and call non-public methods. Polling helpers retry every 30 ms until
 * a condition holds or the wait fails the test. Parallel test runs are off for the whole assembly,
 * and the static UI thread, environment variables and files are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CybeLia.Tests
{
    // El stand-in de Telrara en su propio proceso, con la prueba como técnico.
    internal sealed class Telrara : IDisposable
    {
        /// <summary>
        /// Url is the websocket address given to the window. Carpeta is a temp folder passed to the
        /// process as its second argument and deleted in Dispose.
        /// </summary>
        public readonly string Url, Carpeta;
        private readonly Process proceso;
        /// <summary>
        /// Every output line of the process, appended on the output-reading thread and only touched
        /// under lock(lineas).
        /// </summary>
        private readonly List<string> lineas = new List<string>();
        /// <summary>
        /// Indexes of lines already returned by Buscar, so each line is matched at most once and a
        /// later wait for the same text needs a new occurrence.
        /// </summary>
        private readonly HashSet<int> usadas = new HashSet<int>();

        public Telrara()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // the child process can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // The folder is named after the port, e.g. port 50123 gives telrara-50123 under the
            // temp path.
            Carpeta = Path.Combine(Path.GetTempPath(), "telrara-" + puerto);
            string dll = Path.Combine(Prueba.Raiz, "stubs", "telrara", "bin", "Debug", "net10.0", "Telrara.dll");
            // Arguments are the quoted dll path, the port and the quoted folder. Standard input is
            // redirected for Tecnico and standard output for the line list.
            proceso = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + puerto + " \"" + Carpeta + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = false });
            // e.Data is null when the output stream closes, and that event adds nothing.
            proceso.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lineas) lineas.Add(e.Data); };
            // Asynchronous reading must start before Esperar, otherwise no line could ever arrive.
            proceso.BeginOutputReadLine();
            // The constructor returns only once the process reports it is listening, and fails the
            // test after 10 s otherwise.
            Esperar(x => x.StartsWith("telrara: escuchando"));
            Url = "ws://127.0.0.1:" + puerto + "/agente";
        }

        public int Pid { get { return proceso.Id; } }

        /// <summary>
        /// Each call sends one line and flushes it at once. Tests send JSON messages and plain
        /// commands such as cortar this way.
        /// </summary>
        public void Tecnico(string linea) { proceso.StandardInput.WriteLine(linea); proceso.StandardInput.Flush(); }

        // La primera línea aún no encontrada que cumple; null si no llega a tiempo.
        public string Buscar(Func<string, bool> cumple, int ms = 10000)
        {
            // Every pass rescans the whole list from the start under the lock, so lines that
            // arrived before the call also match, and the predicate runs while the lock is held.
            // With ms of 0 or less the do-while still scans once.
            var reloj = Stopwatch.StartNew();
            do
            {
                lock (lineas)
                    for (int i = 0; i < lineas.Count; i++)
                        if (!usadas.Contains(i) && cumple(lineas[i])) { usadas.Add(i); return lineas[i]; }
                Thread.Sleep(30);
            } while (reloj.ElapsedMilliseconds < ms);
            return null;
        }

        public string Esperar(Func<string, bool> cumple, int ms = 10000)
        {
            string l = Buscar(cumple, ms);
            // On timeout the failure message lists every line received so far, read under the lock
            // because the reader thread may still be adding.
            lock (lineas) Assert.True(l != null, "El stand-in no ha escrito lo esperado: " + string.Join("\n", lineas));
            return l;
        }

        // Un mensaje del agente de tipo «t» (null: ninguno en ese tiempo).
        public Dictionary<string, object> Mensaje(string t, int ms = 10000)
        {
            // Each line with the 8-character agente prefix is parsed by Leer inside the predicate
            // to compare its t field. The chosen line is then parsed again for the returned
            // dictionary.
            string l = Buscar(x => x.StartsWith("agente: ") && Leer(x)["t"] as string == t, ms);
            return l == null ? null : Leer(l);
        }

        /// <summary>
        /// Keeps the second space-separated token of each image line, e.g. 'imagen: /tmp/a.jpg'
        /// gives '/tmp/a.jpg', until none arrives within ms. The call always waits at least ms
        /// after the last image, and an empty list means that window stayed quiet.
        /// </summary>
        public List<string> Imagenes(int ms)
        {
            var res = new List<string>(); string l;
            while ((l = Buscar(x => x.StartsWith("imagen: "), ms)) != null) res.Add(l.Split(' ')[1]);
            return res;
        }

        private static Dictionary<string, object> Leer(string l)
        {
            // Substring(8) drops the 'agente: ' prefix. The JSON object comes back as a
            // dictionary, with JSON booleans as bool, which the tests compare with
            // Assert.Equal(true, …).
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(l.Substring(8));
        }

        public void Dispose()
        {
            // Both steps swallow exceptions, so Dispose works after the process has exited and
            // when called twice, as when a test disposes Srv itself before the base Dispose runs.
            try { proceso.Kill(); } catch { }
            try { Directory.Delete(Carpeta, true); } catch { }
        }
    }

    // Base de las pruebas: un hilo de ventanas para todas, CybeLia como lo arranca Programa y
    // el stand-in de Telrara.
    public abstract class Prueba : IDisposable
    {
        /// <summary>
        /// Raiz is four directories above the test binaries and locates the Telrara build. Entradas
        /// and Explorador are empty temp files whose paths are published through environment
        /// variables.
        /// </summary>
        internal static readonly string Raiz, Entradas, Explorador;
        /// <summary>
        /// A control created on the UI thread. Its Invoke runs test code on that thread.
        /// </summary>
        private static readonly Control hiloUi;

        /// <summary>
        /// Runs once for the whole test run, so every test class shares these files and this UI
        /// thread.
        /// </summary>
        static Prueba()
        {
            Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            Entradas = Path.GetTempFileName();
            Explorador = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("CYBELIA_ENTRADAS", Entradas);
            Environment.SetEnvironmentVariable("CYBELIA_EXPLORADOR", Explorador);
            var listo = new ManualResetEvent(false);
            Control c = null;
            // The thread creates the control and its handle, which Invoke needs, signals, then
            // runs a message loop for the rest of the run. As a background thread it does not keep
            // the test host alive.
            var hilo = new Thread(() => { c = new Control(); c.CreateControl(); listo.Set(); Application.Run(); }) { IsBackground = true };
            // Windows Forms and the clipboard need an STA thread.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            // The static constructor waits until the control's handle exists before any test uses
            // Ui.
            listo.WaitOne();
            hiloUi = c;
        }

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own Telrara process, already
        /// listening before the test body runs.
        /// </summary>
        internal readonly Telrara Srv = new Telrara();
        internal VentanaPrincipal V;
        /// <summary>
        /// Reads the window's agente field again on each access.
        /// </summary>
        internal Agente A { get { return Campo<Agente>(V, "agente"); } }
        /// <summary>
        /// Length of the log when this test instance was created, 0 if there is no log yet, so
        /// RegistroNuevo returns only this test's lines.
        /// </summary>
        private readonly long inicioRegistro = File.Exists(Registro.Ruta) ? new FileInfo(Registro.Ruta).Length : 0;

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread and rethrows any exception it
        /// raised.
        /// </summary>
        internal static T Ui<T>(Func<T> f) { return (T)hiloUi.Invoke(f); }
        internal static void Ui(Action a) { hiloUi.Invoke(a); }

        internal static T Campo<T>(object o, string nombre)
        {
            // Looks only at fields of the runtime type. GetField returns null for a wrong name,
            // which then surfaces as a NullReferenceException.
            return (T)o.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        internal static void Poner(object o, string nombre, object valor)
        {
            // Unlike Campo, only non-public fields are found here.
            o.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, valor);
        }

        internal static object Llamar(object o, string metodo, params object[] args)
        {
            // GetMethod throws AmbiguousMatchException if the name is overloaded.
            return o.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        // Espera a que la condición se cumpla (o falla pasado el tiempo).
        internal static void Hasta(Func<bool> cumple, int ms = 10000, [CallerLineNumber] int linea = 0)
        {
            var reloj = Stopwatch.StartNew();
            // The condition is checked before the clock, so a condition already true returns at
            // once. The caller's source line, filled in through CallerLineNumber, goes into the
            // failure message.
            while (!cumple())
            {
                Assert.True(reloj.ElapsedMilliseconds < ms, "No se ha cumplido a tiempo (línea " + linea + ")");
                Thread.Sleep(30);
            }
        }

        internal static T Hasta<T>(Func<T> valor, int ms = 10000, [CallerLineNumber] int linea = 0) where T : class
        {
            T v = null;
            // The lambda keeps the last result in v, so the non-null value that ended the wait is
            // returned.
            Hasta(() => (v = valor()) != null, ms, linea);
            return v;
        }

        internal void Abrir()
        {
            // Points the client at this test's server only, then shows the window on the UI thread
            // and waits for the hola message and for the agent to have a code. Later helpers
            // assume this has run.
            Programa.Servidores = new[] { Srv.Url };
            V = Ui(() => { var v = new VentanaPrincipal(); v.Show(); return v; });
            Assert.NotNull(Srv.Mensaje("hola"));
            Hasta(() => A.Codigo != null);
        }

        // Una sesión abierta como la abre la persona: petición, «Permitir», «inicio».
        internal void Sesion(string tecnico = "Ana")
        {
            Abrir();
            Permitir(tecnico);
        }

        internal void Permitir(string tecnico)
        {
            // The order matters: the request opens the consent window, the protection delay
            // passes, then Permitir is clicked and respuesta with aceptar true and an info message
            // are expected.
            VentanaConsentimiento p = Pedir(tecnico);
            EsperarProteccion();
            Pulsar(p, "Permitir");
            // Mensaje returns null on timeout, and indexing it then fails the test.
            Assert.Equal(true, Srv.Mensaje("respuesta")["aceptar"]);
            Assert.NotNull(Srv.Mensaje("info"));
            Hasta(() => Chat);   // la barra y el chat ya están abiertos
        }

        // La petición del técnico, hasta que se abre la ventana de permiso.
        internal VentanaConsentimiento Pedir(string tecnico)
        {
            // The name is put into the JSON without escaping, so it must not contain quotes or
            // backslashes.
            Srv.Tecnico("{\"t\":\"peticion\",\"tecnico\":\"" + tecnico + "\"}");
            // Waits until the window's permiso field holds the consent window.
            return Hasta(() => Campo<VentanaConsentimiento>(V, "permiso"));
        }

        // Lo que tarda en valer el «Permitir» de una ventana de consentimiento recién abierta.
        internal static void EsperarProteccion() { Thread.Sleep(VentanaConsentimiento.ProteccionClicMs + 200); }

        internal VentanaChat Chat { get { return Campo<VentanaChat>(V, "chat"); } }

        internal static string Historial(VentanaChat c) { return Ui(() => Campo<RichTextBox>(c, "historial").Text); }

        internal static void Pulsar(Control raiz, string texto)
        {
            // First throws if no button, at any depth, has exactly this text.
            Ui(() => Botones(raiz).First(b => b.Text == texto).PerformClick());
        }

        internal static IEnumerable<Button> Botones(Control raiz)
        {
            // Depth-first in Controls order, a parent's buttons before those of its children, so
            // the first match is the first in that order.
            foreach (Control c in raiz.Controls)
            {
                if (c is Button) yield return (Button)c;
                foreach (Button b in Botones(c)) yield return b;
            }
        }

        // Lo que se ha escrito en el registro desde que empezó la prueba.
        internal string RegistroNuevo()
        {
            if (!File.Exists(Registro.Ruta)) return "";   // en un equipo nuevo aún no hay registro
            // FileShare.ReadWrite lets the log be read while the client still holds it open for
            // writing. If the log were shorter than inicioRegistro, seeking past its end reads an
            // empty string.
            using (var f = new FileStream(Registro.Ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(f)) { f.Seek(inicioRegistro, SeekOrigin.Begin); return r.ReadToEnd(); }
        }

        // Las entradas que el stand-in de user32 recibe por SendInput a partir de ahora.
        internal static Func<string[]> EntradasDesdeAhora()
        {
            // The length is taken now, so the returned function, called any number of times,
            // yields only lines appended after this call, split on newlines with empty entries
            // dropped.
            long desde = new FileInfo(Entradas).Length;
            return () =>
            {
                using (var f = new FileStream(Entradas, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(f)) { f.Seek(desde, SeekOrigin.Begin); return r.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
            };
        }

        public void Dispose()
        {
            // The window is closed without the confirmation question and fully disposed before the
            // server process is killed.
            if (V != null) { Ui(() => V.SalirSinPreguntar()); Hasta(() => V.IsDisposed); }
            Srv.Dispose();
        }
    }
}
