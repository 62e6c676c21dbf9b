using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;

namespace CybeLia
{
    /// <summary>
    /// Archivos que se mandan entre el PC de siempre y el del técnico, por el canal que ya existe.
    /// Del técnico aquí: se guardan en «Descargas\CybeLia», nunca se abren. De aquí al técnico:
    /// se leen del archivo que elija quien comparte y se parten en trozos. Lo que llega solo se da
    /// por bueno si al terminar coincide con el tamaño anunciado.
    /// </summary>
    internal sealed class Archivos
    {
        /// <summary>
        /// 4 GiB; tam is a long, so bigger values are possible and are cut here.
        /// </summary>
        private const long MaxTam       = 4L * 1024 * 1024 * 1024;
        private const int  MaxSimultaneos = 4;           // los que pueden estar llegando a la vez
        private const long ReservaDisco = 512L * 1024 * 1024;
        private const int  Trozo        = 256 * 1024;

        private readonly Agente agente;

        public Archivos(Agente agente) { this.agente = agente; }

        public static string Carpeta
            => Path.Combine(Sistema.CarpetaDescargas(), "CybeLia");

        // ============================================================
        //  DEL TÉCNICO AQUÍ
        // ============================================================

        private sealed class Entrante
        {
            public string Nombre;
            public string Ruta;
            public FileStream Fs;
            public long Tam;
            public long Recibido;
            public bool Cerrado;            // se cierra desde varios sitios
            public readonly object Cerrojo = new object();
        }

        private readonly object cerrojo = new object();
        private readonly Dictionary<int, Entrante> entrantes = new Dictionary<int, Entrante>();
        private int siguienteId = 1;        // de este lado, para mandar

        public void Inicio(int id, string nombre, long tam)
        {
            // Cleaned before the try so the catch can name the file in the rejection.
            string corto = Limpiar(nombre);
            try
            {
                if (tam < 0) { Rechazar(corto, "el tamaño anunciado no es válido"); return; }
                if (tam > MaxTam) { Rechazar(corto, "es demasiado grande"); return; }
                // A repeated id is let through even at the limit, since it replaces an entry
                // instead of adding one.
                lock (cerrojo) if (entrantes.Count >= MaxSimultaneos && !entrantes.ContainsKey(id))
                { Rechazar(corto, "hay demasiados archivos llegando a la vez"); return; }

                string carpeta = Carpeta;
                Directory.CreateDirectory(carpeta);
                if (!HayEspacio(carpeta, tam)) { Rechazar(corto, "no hay espacio en el disco"); return; }

                FileStream fs = CrearUnico(carpeta, corto, out string ruta);
                MarcarDeInternet(ruta);

                Entrante nuevo = new Entrante { Nombre = Path.GetFileName(ruta), Ruta = ruta, Tam = tam, Fs = fs };
                Entrante viejo;
                lock (cerrojo) { entrantes.TryGetValue(id, out viejo); entrantes[id] = nuevo; }
                // The replaced entry is closed and deleted outside the table lock, because
                // Cancelar takes the entry's own lock and deletes from disk.
                if (viejo != null) Cancelar(viejo);      // un inicio repetido: se cierra lo que había
            }
            catch (Exception e) { Registro.Error(e); Rechazar(corto, "no se ha podido guardar"); }
        }

        // Datos[5..] se escriben bajo el cerrojo de ese archivo, el mismo que usan Fin y Cancelar,
        // para que no se escriba ni se cierre a la vez desde dos hilos.
        public void Datos(byte[] datos, int largo)
        {
            // A packet has 1 type byte and a 4-byte id at offset 1, so anything shorter than 5
            // bytes has no id.
            if (largo < 5) return;
            int id = BitConverter.ToInt32(datos, 1);
            Entrante e;
            lock (cerrojo) if (!entrantes.TryGetValue(id, out e)) return;
            int n = largo - 5;
            string mal = null;
            lock (e.Cerrojo)
            {
                if (e.Cerrado) return;
                // The overrun is checked before writing, so the file never grows past the
                // announced size.
                if (e.Recibido + n > e.Tam) mal = "ha llegado más de lo anunciado";
                else
                {
                    try { e.Fs.Write(datos, 5, n); e.Recibido += n; }
                    catch (Exception x) { Registro.Error(x); mal = "no se ha podido escribir en el disco"; }
                }
            }
            // Quitar removes the entry only if it is still this same object, so a newer Inicio
            // that reused the id keeps its own entry.
            if (mal != null) { Quitar(id, e); Cancelar(e); Rechazar(e.Nombre, mal); }
        }

        public void Fin(int id)
        {
            Entrante e;
            // The entry leaves the table before its own lock is taken, so any Datos arriving after
            // this point finds nothing and drops the chunk instead of writing to a file being
            // closed.
            lock (cerrojo) if (!entrantes.TryGetValue(id, out e)) return; else entrantes.Remove(id);
            bool completo;
            lock (e.Cerrojo)
            {
                if (e.Cerrado) return;
                // Only an exact byte count is accepted; short files are deleted.
                completo = e.Recibido == e.Tam;
                // If closing fails, the file counts as incomplete and is removed.
                if (completo) { try { e.Fs.Dispose(); e.Cerrado = true; } catch (Exception x) { Registro.Error(x); completo = false; } }
            }
            if (!completo) { Cancelar(e); Rechazar(e.Nombre, "no ha llegado entero"); return; }
            agente.EnviarSesion(Agente.J("t", "recibido", "id", id, "nombre", e.Nombre));
            agente.Ui.ArchivoRecibido(e.Nombre);
        }

        public void CancelarTodo()
        {
            Entrante[] todos;
            // The table is emptied under its lock, and each entry is closed afterwards with its
            // own lock.
            lock (cerrojo) { todos = new Entrante[entrantes.Count]; entrantes.Values.CopyTo(todos, 0); entrantes.Clear(); }
            foreach (Entrante e in todos) Cancelar(e);
        }

        private void Quitar(int id, Entrante e)
        {
            lock (cerrojo) if (entrantes.TryGetValue(id, out var actual) && ReferenceEquals(actual, e)) entrantes.Remove(id);
        }

        private static void Cancelar(Entrante e)
        {
            lock (e.Cerrojo)
            {
                // Closing is marked first, so a Datos waiting on this lock returns without
                // writing.
                e.Cerrado = true;
                try { e.Fs.Dispose(); } catch { }
                try { File.Delete(e.Ruta); } catch { }      // lo incompleto no se queda en su sitio
            }
        }

        private void Rechazar(string nombre, string motivo)
        {
            Registro.Escribir("Archivo rechazado: " + motivo);
            agente.EnviarSesion(Agente.J("t", "chat", "texto", "[CybeLia] No se ha guardado «" + nombre + "»: " + motivo + "."));
            agente.Ui.Nota("No se ha guardado «" + nombre + "»: " + motivo + ".");
        }

        private static bool HayEspacio(string carpeta, long tam)
        {
            try
            {
                string raiz = Path.GetPathRoot(Path.GetFullPath(carpeta));
                // Network roots and unknown roots are not measured and are let through.
                if (string.IsNullOrEmpty(raiz) || raiz.StartsWith(@"\\")) return true;
                // The reserve must survive the write. With 1 GiB free and 600 MiB announced, 424
                // MiB would be left, which is under 512 MiB, so the file is refused.
                return new DriveInfo(raiz).AvailableFreeSpace - tam >= ReservaDisco;
            }
            catch { return true; }                  // si no se puede saber, no se corta por eso
        }

        // CreateNew: si el nombre ya está cogido, Windows dice que no y se prueba el siguiente.
        // La ruta no se confía: se comprueba que cae dentro de la carpeta y que el resto no la escapa.
        private static FileStream CrearUnico(string carpeta, string nombre, out string ruta)
        {
            string baseCarpeta = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string baseNombre = Path.GetFileNameWithoutExtension(nombre);
            string extension = Path.GetExtension(nombre);
            // Names run "x.txt", "x (1).txt" … "x (999).txt"; after that the file is refused.
            for (int intento = 0; intento < 1000; intento++)
            {
                string candidata = Path.GetFullPath(Path.Combine(baseCarpeta, intento == 0 ? nombre : baseNombre + " (" + intento + ")" + extension));
                // Three rules: the path must start with the folder, no further separator may
                // appear after it, and no colon may appear past the drive letter. The last rule
                // keeps a name from targeting a stream inside another file.
                if (!candidata.StartsWith(baseCarpeta, StringComparison.OrdinalIgnoreCase)
                    || candidata.IndexOf(Path.DirectorySeparatorChar, baseCarpeta.Length) >= 0
                    || candidata.IndexOf(':', 2) >= 0) throw new IOException("Ruta fuera de la carpeta de descargas");
                if (File.Exists(candidata) || Directory.Exists(candidata)) continue;
                try { ruta = candidata; return new FileStream(candidata, FileMode.CreateNew, FileAccess.Write, FileShare.Read); }
                catch (IOException) { if (!File.Exists(candidata)) throw; }             // otro lo ha creado a la vez: el siguiente
            }
            throw new IOException("No hay un nombre libre");
        }

        // La marca de Internet del propio archivo, para que Windows lo trate como tal si lo abren.
        // ZoneId=3: INTERNET. Es sin privilegios; si Windows no deja, no se toca nada.
        private static void MarcarDeInternet(string ruta)
        {
            try
            {
                using (SafeFileHandle h = Nativo.CreateFile(ruta + ":Zone.Identifier", Nativo.GENERIC_WRITE, 0, IntPtr.Zero, Nativo.CREATE_ALWAYS, Nativo.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero))
                {
                // Without a handle nothing is written and the file stays unmarked.
                if (h.IsInvalid) return;
                using (FileStream fs = new FileStream(h, FileAccess.Write))
                {
                    byte[] b = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    fs.Write(b, 0, b.Length);
                }
                }
            }
            catch (Exception e) { Registro.Escribir("Marca de Internet: " + e.Message); }
        }

        // ============================================================
        //  DE AQUÍ AL TÉCNICO
        // ============================================================

        public async Task EnviarAlTecnico(string ruta)
        {
            Conexion c = agente.ConexionDeSesion;
            if (c == null) { agente.Ui.Nota("No hay conexión con Telrara ahora mismo."); return; }
            int id;
            // Outgoing ids come from their own counter, separate from the ids the technician uses
            // for incoming files.
            lock (cerrojo) id = siguienteId++;
            FileInfo datos = new FileInfo(ruta);
            byte[] paquete = new byte[5 + Trozo];
            // Type byte 2 and the id fill the first 5 bytes once; each read refills only the data
            // part.
            paquete[0] = 2;
            BitConverter.GetBytes(id).CopyTo(paquete, 1);
            using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Se anuncia el tamaño del archivo ya abierto y se manda eso justo: lo que otro
                // programa le añada mientras tanto no cuenta.
                long quedan = fs.Length;
                await c.EnviarTexto(Agente.AJson(Agente.J("t", "fi", "id", id, "nombre", datos.Name, "tam", quedan))).ConfigureAwait(false);
                int n;
                while (quedan > 0 && (n = fs.Read(paquete, 5, (int)Math.Min(Trozo, quedan))) > 0)
                {
                    quedan -= n;
                    // If the session connection was replaced, the rest is not sent and no end
                    // notice goes out.
                    if (!ReferenceEquals(agente.ConexionDeSesion, c)) { agente.Ui.Nota("Se ha cortado el envío de «" + datos.Name + "»."); return; }
                    // Only 5 + n bytes are sent, so a short last read does not carry stale bytes
                    // from the previous chunk.
                    await c.EnviarBinario(paquete, 5 + n).ConfigureAwait(false);
                }
            }
            if (!ReferenceEquals(agente.ConexionDeSesion, c)) { agente.Ui.Nota("Se ha cortado el envío de «" + datos.Name + "»."); return; }
            await c.EnviarTexto(Agente.AJson(Agente.J("t", "ff", "id", id))).ConfigureAwait(false);
            agente.Ui.Nota("Has enviado «" + datos.Name + "».");
        }

        /// <summary>Un nombre que sirva en cualquier carpeta: sin rutas, sin caracteres raros y sin nombres reservados.</summary>
        internal static string Limpiar(string nombre)
        {
            nombre = nombre ?? "";
            // Either slash separator counts, so only the last segment of any path survives.
            int i = Math.Max(nombre.LastIndexOf('\\'), nombre.LastIndexOf('/'));
            if (i >= 0) nombre = nombre.Substring(i + 1);
            StringBuilder sb = new StringBuilder(nombre.Length);
            char[] invalidos = Path.GetInvalidFileNameChars();
            foreach (char c in nombre)
            {
                var cat = char.GetUnicodeCategory(c);
                if (cat == System.Globalization.UnicodeCategory.Control || cat == System.Globalization.UnicodeCategory.Format
                    || cat == System.Globalization.UnicodeCategory.LineSeparator || cat == System.Globalization.UnicodeCategory.ParagraphSeparator) continue;
                sb.Append(Array.IndexOf(invalidos, c) >= 0 ? '_' : c);
            }
            // Windows drops trailing dots and spaces, so they are removed to keep the saved name
            // as checked.
            nombre = sb.ToString().Trim().TrimEnd('.', ' ');
            // Empty or dots-only names become "archivo".
            if (nombre.Length == 0 || nombre.Trim('.').Length == 0) nombre = "archivo";
            int punto = nombre.IndexOf('.');
            string baseSin = (punto >= 0 ? nombre.Substring(0, punto) : nombre).TrimEnd(' ');
            // The reserved check uses the part before the first dot, so "nul.txt" becomes
            // "_nul.txt".
            if (Reservado.IsMatch(baseSin)) nombre = "_" + nombre;
            if (nombre.Length > 120)
            {
                string ext = Path.GetExtension(nombre);
                // An extension over 20 characters is dropped rather than kept. For example, a
                // 130-character name ending ".pdf" becomes 116 characters plus ".pdf".
                if (ext.Length > 20) ext = "";
                int corte = 120 - ext.Length;
                // No cortar en medio de un par suplente.
                if (char.IsHighSurrogate(nombre[corte - 1])) corte--;
                nombre = nombre.Substring(0, corte).TrimEnd('.', ' ') + ext;
            }
            return nombre;
        }

        private static readonly Regex Reservado = new Regex("^(CON|PRN|AUX|NUL|CONIN\\$|CONOUT\\$|CLOCK\\$|COM[0-9¹²³]|LPT[0-9¹²³])$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
