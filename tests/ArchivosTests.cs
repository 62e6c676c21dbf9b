using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CybeLia.Tests
{
    public class ArchivosTests : Prueba
    {
        private static string Temporal(int tam)
        {
            string ruta = Path.Combine(Path.GetTempPath(), "prueba-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin");
            var datos = new byte[tam];
            new Random(tam).NextBytes(datos);
            File.WriteAllBytes(ruta, datos);
            return ruta;
        }

        [Fact]
        public void Un_archivo_del_tecnico_llega_entero_con_nombre_unico_y_se_abre_su_carpeta()
        {
            Sesion("Ana");
            string origen = Temporal(300000), nombre = Path.GetFileName(origen);
            string otro = Path.GetFileNameWithoutExtension(origen) + " (1).bin";
            try
            {
                Srv.Tecnico("archivo " + origen);
                Assert.Equal(nombre, Srv.Mensaje("recibido")["nombre"]);
                Assert.Equal(File.ReadAllBytes(origen), File.ReadAllBytes(Path.Combine(Archivos.Carpeta, nombre)));
                Hasta(() => Historial(Chat).Contains("Has recibido «" + nombre + "»"));

                Srv.Tecnico("archivo " + origen);
                Assert.Equal(otro, Srv.Mensaje("recibido")["nombre"]);

                File.WriteAllText(Explorador, "");
                Pulsar(Chat, "Abrir carpeta");
                Hasta(() => File.ReadAllText(Explorador).Contains(Archivos.Carpeta));
            }
            finally
            {
                File.Delete(origen);
                File.Delete(Path.Combine(Archivos.Carpeta, nombre));
                File.Delete(Path.Combine(Archivos.Carpeta, otro));
            }
        }

        [Fact]
        public async Task Un_archivo_va_entero_al_tecnico()
        {
            Sesion("Ana");
            string origen = Temporal(600000);
            try
            {
                await A.Archivos.EnviarAlTecnico(origen);
                string linea = Srv.Esperar(l => l.StartsWith("archivo: "));
                Assert.Equal(File.ReadAllBytes(origen), File.ReadAllBytes(linea.Split(' ')[1]));
                Hasta(() => Historial(Chat).Contains("Has enviado «" + Path.GetFileName(origen) + "»."));

                // Lo que otro programa le añade mientras sale no cuenta: llega lo anunciado.
                byte[] antes = File.ReadAllBytes(origen);
                var enviando = Campo<SemaphoreSlim>(Campo<Conexion>(A, "con"), "enviando");
                enviando.Wait();
                Task envio = A.Archivos.EnviarAlTecnico(origen);
                File.AppendAllText(origen, "más");
                enviando.Release();
                await envio;
                Assert.Equal(antes, File.ReadAllBytes(Srv.Esperar(l => l.StartsWith("archivo: ")).Split(' ')[1]));
            }
            finally { File.Delete(origen); }
        }

        [Fact]
        public void Los_archivos_que_no_valen_se_borran_y_se_dice_a_los_dos_lados()
        {
            Sesion("Ana");
            Directory.CreateDirectory(Archivos.Carpeta);
            int antes = Directory.GetFiles(Archivos.Carpeta).Length;
            Func<string, string> motivo = m =>
            {
                string chat = (string)Srv.Mensaje("chat")["texto"];
                Hasta(() => Historial(Chat).Contains(m));
                return chat;
            };

            A.Archivos.Inicio(1, "enorme.iso", 5L << 30);
            Assert.Equal("[CybeLia] No se ha guardado «enorme.iso»: es demasiado grande.", motivo("es demasiado grande"));

            A.Archivos.Inicio(2, "de-mas.txt", 3);
            A.Archivos.Datos(new byte[] { 2, 2, 0, 0, 0, 1, 2, 3, 4 }, 9);
            Assert.Contains("ha llegado más de lo anunciado", motivo("ha llegado más de lo anunciado"));

            A.Archivos.Inicio(3, "corto.txt", 10);
            A.Archivos.Datos(new byte[] { 2, 3, 0, 0, 0, 1, 2, 3 }, 8);
            A.Archivos.Fin(3);
            Assert.Contains("no ha llegado entero", motivo("no ha llegado entero"));

            for (int id = 10; id < 14; id++) A.Archivos.Inicio(id, "a-la-vez.txt", 1);
            A.Archivos.Inicio(14, "uno-mas.txt", 1);
            Assert.Contains("hay demasiados archivos llegando a la vez", motivo("hay demasiados archivos llegando a la vez"));
            A.Archivos.CancelarTodo();

            Assert.Equal(antes, Directory.GetFiles(Archivos.Carpeta).Length);
        }
    }
}
