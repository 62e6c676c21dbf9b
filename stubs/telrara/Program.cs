// Stand-in (sustituto) del servidor de Telrara y de la consola web del técnico, para probar CybeLia
// en este equipo: no es el servidor real. El técnico es quien escribe en la entrada estándar.
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telrara;

class Sesion { public string Codigo, Token, Tecnico, Pendiente; }

// Una conexión de agente; los envíos van de uno en uno (envían el bucle de recepción y la entrada estándar)
class Agente
{
    public HttpListenerContext Ctx;
    public WebSocket Ws;
    public Sesion Sesion;
    public bool Cortada;   // cortada con «cortar»: su fin no es un error
    public readonly Dictionary<int, FileStream> Archivos = new();
    readonly SemaphoreSlim envio = new(1, 1);

    public async Task Enviar(ArraySegment<byte> datos, WebSocketMessageType tipo)
    {
        await envio.WaitAsync();
        try { await Ws.SendAsync(datos, tipo, true, CancellationToken.None); }
        finally { envio.Release(); }
    }
    public Task EnviarTexto(string s) => Enviar(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text);
    public Task EnviarJson(object o) => EnviarTexto(JsonSerializer.Serialize(o));
}

static class Programa
{
    static string carpeta;
    static readonly Dictionary<string, Sesion> sesiones = new();   // token -> sesión
    static Agente actual;                                           // la conexión más reciente
    static int imagenes, envios;

    static void Escribir(string s) => Console.WriteLine(s);

    static async Task Main(string[] args)
    {
        int puerto = args.Length > 0 ? int.Parse(args[0]) : 8765;
        carpeta = Path.GetFullPath(args.Length > 1 ? args[1] : "telrara-datos");
        Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }));
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{puerto}/"); http.Start();
        Escribir($"telrara: escuchando en ws://127.0.0.1:{puerto}/agente");
        _ = Task.Run(LeerEntrada);
        while (true) { var ctx = await http.GetContextAsync(); _ = Task.Run(() => Atender(ctx)); }
    }

    static async Task Atender(HttpListenerContext ctx)
    {
        if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); return; }
        Agente a = null;
        try
        {
            a = new Agente { Ctx = ctx, Ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket };
            actual = a;
            Escribir("conexion: abierta");
            var buf = new byte[65536]; var msg = new MemoryStream();
            while (true)
            {
                var r = await a.Ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                { try { await a.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { } break; }
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var datos = msg.ToArray(); msg.SetLength(0);
                try   // un mensaje malo se anota y no corta la conexión
                {
                    if (r.MessageType == WebSocketMessageType.Text) await Texto(a, Encoding.UTF8.GetString(datos));
                    else await Binario(a, datos);
                }
                catch (Exception e) when (a.Ws.State == WebSocketState.Open) { Escribir("error: " + e.Message); }
            }
        }
        catch (Exception e) when (a?.Cortada != true) { Escribir("error: " + e.Message); }
        catch { }
        finally
        {
            if (a != null)
            {
                foreach (var f in a.Archivos.Values) f.Dispose();
                Interlocked.CompareExchange(ref actual, null, a);   // ya no es el agente actual
                a.Ws.Dispose(); Escribir("conexion: cerrada");
            }
        }
    }

    static string Cadena(JsonElement j, string k) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static async Task Texto(Agente a, string texto)
    {
        Escribir("agente: " + texto);
        using var doc = JsonDocument.Parse(texto);
        var j = doc.RootElement;
        var s = a.Sesion;
        switch (Cadena(j, "t"))
        {
            case "hola":
                bool reanudada;
                lock (sesiones)
                {
                    var token = Cadena(j, "reanudar");
                    reanudada = token != null && sesiones.TryGetValue(token, out s);
                    if (!reanudada)
                    {
                        s = new Sesion { Codigo = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString(),
                                         Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
                        sesiones[s.Token] = s;
                    }
                }
                a.Sesion = s;
                await a.EnviarJson(new { t = "codigo", codigo = s.Codigo, token = s.Token });
                var tecnico = s.Tecnico;
                if (reanudada && tecnico != null) await a.EnviarJson(new { t = "inicio", tecnico, reanudada = true });
                break;
            case "respuesta" when s != null:
                bool aceptar = j.TryGetProperty("aceptar", out var ac) && ac.ValueKind == JsonValueKind.True;
                if (aceptar && s.Pendiente != null)
                {
                    s.Tecnico = s.Pendiente; s.Pendiente = null;
                    await a.EnviarJson(new { t = "inicio", tecnico = s.Tecnico, reanudada = false });
                }
                else if (!aceptar) s.Pendiente = null;
                break;
            case "fin" when s != null: s.Tecnico = null; break;
            case "fi":
                var dir = Directory.CreateDirectory(Path.Combine(carpeta, "archivos")).FullName;
                var nombre = Path.GetFileName((Cadena(j, "nombre") ?? "").Replace('\\', '/'));
                foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
                if (nombre == "") nombre = "archivo";
                int id = j.GetProperty("id").GetInt32();
                if (a.Archivos.Remove(id, out var viejo)) viejo.Dispose();
                a.Archivos[id] = new FileStream(Path.Combine(dir, nombre), FileMode.Create, FileAccess.Write);
                break;
            case "ff":
                if (!a.Archivos.Remove(j.GetProperty("id").GetInt32(), out var fs)) break;
                long largo = fs.Length; fs.Dispose();
                Escribir($"archivo: {fs.Name} {largo}");
                break;
        }
    }

    static async Task Binario(Agente a, byte[] datos)
    {
        if (datos.Length > 0 && datos[0] == 1)
        {
            var dir = Directory.CreateDirectory(Path.Combine(carpeta, "imagenes")).FullName;
            var ruta = Path.Combine(dir, $"{Interlocked.Increment(ref imagenes):0000}.jpg");
            File.WriteAllBytes(ruta, datos[1..]);
            Escribir($"imagen: {ruta} {datos.Length - 1}");
            await a.EnviarJson(new { t = "ack" });
        }
        else if (datos.Length >= 5 && datos[0] == 2 && a.Archivos.TryGetValue(BinaryPrimitives.ReadInt32LittleEndian(datos.AsSpan(1)), out var fs))
            fs.Write(datos, 5, datos.Length - 5);
    }

    // La consola del técnico: una orden por línea; al acabar la entrada el servidor sigue
    static async Task LeerEntrada()
    {
        for (string linea; (linea = Console.ReadLine()?.Trim()) != null;)
            if (linea != "")
                try { await Orden(linea); } catch (Exception e) { Escribir("error: " + e.Message); }
    }

    static async Task Orden(string linea)
    {
        bool json = linea.StartsWith('{'), archivo = linea.StartsWith("archivo "), cortar = linea == "cortar";
        if (!json && !archivo && !cortar) { Escribir("orden desconocida"); return; }
        var a = actual;
        if (a == null) { Escribir("sin agente"); return; }
        if (json)
        {
            try   // se envía tal cual aunque no sea JSON válido; si lo es, se sigue el estado de la sesión
            {
                using var doc = JsonDocument.Parse(linea);
                var t = Cadena(doc.RootElement, "t");
                if (a.Sesion != null && t == "peticion") a.Sesion.Pendiente = Cadena(doc.RootElement, "tecnico");
                if (a.Sesion != null && t == "tecnico_fuera") { a.Sesion.Tecnico = null; a.Sesion.Pendiente = null; }
            }
            catch (JsonException) { }
            Escribir("tecnico: " + linea); await a.EnviarTexto(linea);
        }
        else if (archivo)
        {
            var ruta = linea[8..].Trim();
            using var fs = File.OpenRead(ruta);
            int id = Interlocked.Increment(ref envios);
            await a.EnviarJson(new { t = "fi", id, nombre = Path.GetFileName(ruta), tam = fs.Length });
            var buf = new byte[5 + 65536]; buf[0] = 2;
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1), id);
            for (int n; (n = fs.Read(buf, 5, 65536)) > 0;) await a.Enviar(new ArraySegment<byte>(buf, 0, 5 + n), WebSocketMessageType.Binary);
            await a.EnviarJson(new { t = "ff", id });
            Escribir("enviado: " + ruta);
        }
        else { a.Cortada = true; a.Ws.Abort(); a.Ctx.Response.Abort(); Escribir("cortado"); }   // Ws.Abort() solo no cierra el TCP
    }
}
