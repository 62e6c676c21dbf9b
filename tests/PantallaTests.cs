/*
 * Tests of screen images and input injection. The image tests take the file paths that the Telrara
 * process prints as 'imagen: <path>' lines and measure those images. The input test compares the
 * lines appended to the Entradas file with the exact sequence expected for each technician
 * command.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CybeLia.Tests
{
    public class PantallaTests : Prueba
    {
        private static Size Medida(string ruta)
        {
            // Loading from an in-memory copy keeps the file itself closed, since the image holds
            // on to its stream.
            using (var i = Image.FromStream(new MemoryStream(File.ReadAllBytes(ruta)))) return i.Size;
        }

        [Fact]
        public void Las_imagenes_salen_cuando_cambia_la_pantalla_o_se_piden()
        {
            Sesion("Ana");
            // Con mono, cada captura tarda alrededor de un segundo: se espera en consecuencia.
            string primera = Srv.Esperar(l => l.StartsWith("imagen: ")).Split(' ')[1];
            // Drains images still arriving after the first, up to 3 s of quiet, so the next checks
            // start from a still screen.
            Srv.Imagenes(3000);
            Rectangle area = A.Captura.Area;
            Assert.Equal(area.Size, Medida(primera));
            Assert.Empty(Srv.Imagenes(3000));                        // pantalla quieta: nada

            Srv.Tecnico("{\"t\":\"refrescar\"}");
            // A refresh request must give exactly one image even with the screen unchanged.
            Assert.Single(Srv.Imagenes(3000));

            Srv.Tecnico("{\"t\":\"calidad\",\"q\":20,\"escala\":0.5}");
            string media = Srv.Imagenes(3000).Single();
            // Scale 0.5 halves each side with integer division, e.g. 1366×768 gives 683×384.
            // Quality 20 must also give a smaller file than the first image.
            Assert.Equal(new Size(area.Width / 2, area.Height / 2), Medida(media));
            Assert.True(new FileInfo(media).Length < new FileInfo(primera).Length);

            // Monitor 5 is expected not to exist: the client still sends info, logs the warning
            // and stays on monitor 0.
            Srv.Tecnico("{\"t\":\"pantalla\",\"i\":5}");
            Assert.NotNull(Srv.Mensaje("info"));
            Assert.Contains("Monitor pedido que no existe", RegistroNuevo());
            Assert.Equal(0, A.Captura.Pantalla);

            A.Finalizar();
            A.Captura.ForzarCompleta(true);
            // After Finalizar even a forced full capture must send nothing within 3 s.
            Assert.Empty(Srv.Imagenes(3000));

            // La sesión siguiente vuelve a la calidad y la escala de siempre.
            Permitir("Luis");
            // The new session's first image is full size again, so the 0.5 scale did not carry
            // over.
            Assert.Equal(area.Size, Medida(Srv.Esperar(l => l.StartsWith("imagen: ")).Split(' ')[1]));
        }

        [Fact]
        public void Solo_una_imagen_espera_su_ack()
        {
            Sesion("Ana");
            Srv.Esperar(l => l.StartsWith("imagen: "));
            Srv.Imagenes(3000);
            // kill -STOP freezes the server process so it neither reads nor acknowledges. The
            // three forced captures, 2 s apart, are requested while it is frozen, then kill -CONT
            // resumes it. This needs a Unix kill command.
            Process.Start("kill", "-STOP " + Srv.Pid).WaitForExit();
            for (int i = 0; i < 3; i++) { A.Captura.ForzarCompleta(true); Thread.Sleep(2000); }
            Process.Start("kill", "-CONT " + Srv.Pid).WaitForExit();
            // La primera espera su «ack»; las otras dos peticiones se juntan en una.
            Assert.Equal(2, Srv.Imagenes(4000).Count);
        }

        [Fact]
        public void El_raton_y_el_teclado_del_tecnico_llegan_a_SendInput()
        {
            Sesion("Ana");
            // The baseline is taken before any command, so only this test's input lines are
            // compared.
            var entradas = EntradasDesdeAhora();
            // Commands are written back to back without waiting. The comparison relies on the
            // client injecting them in the order sent.
            foreach (string orden in new[]
            {
                "{\"t\":\"m\",\"x\":0.5,\"y\":0.5}",
                "{\"t\":\"md\",\"b\":0,\"x\":0,\"y\":0}", "{\"t\":\"mu\",\"b\":0,\"x\":0,\"y\":0}",
                "{\"t\":\"md\",\"b\":1,\"x\":1,\"y\":1}", "{\"t\":\"md\",\"b\":2,\"x\":1,\"y\":1}",
                "{\"t\":\"w\",\"dy\":120,\"dx\":0}", "{\"t\":\"w\",\"dy\":0,\"dx\":-120}",
                "{\"t\":\"kd\",\"c\":\"KeyA\"}", "{\"t\":\"ku\",\"c\":\"KeyA\"}", "{\"t\":\"kd\",\"c\":\"Digit1\"}",
                "{\"t\":\"kd\",\"c\":\"Enter\"}", "{\"t\":\"kd\",\"c\":\"F5\"}", "{\"t\":\"ku\",\"c\":\"ArrowUp\"}",
                "{\"t\":\"combo\",\"teclas\":[\"ControlLeft\",\"KeyC\"]}",
                "{\"t\":\"texto\",\"s\":\"ñ€\"}",
                // nada: código desconocido, coordenada que falta, botón que no existe
                "{\"t\":\"kd\",\"c\":\"Nada\"}", "{\"t\":\"m\",\"x\":0.5}", "{\"t\":\"md\",\"b\":3,\"x\":0,\"y\":0}",
                "{\"t\":\"kd\",\"c\":\"ShiftLeft\"}",
                "{\"t\":\"liberar\"}",
            }) Srv.Tecnico(orden);
            // Positions go from fractions to 0..65535: 0.5 gives 32768, 0 gives 0 and 1 gives
            // 65535. Each md first adds a move to its position. dy 120 is recorded as -120 and dx
            // -120 as -120. The combo presses in order and releases in reverse. Each text
            // character gives a down and an up line carrying its code point (ñ 0xf1, € 0x20ac).
            // The three invalid commands add nothing.
            string[] esperadas =
            {
                "raton 32768 32768 0 0xc001",
                "raton 0 0 0 0xc001", "raton 0 0 0 0x2", "raton 0 0 0 0xc001", "raton 0 0 0 0x4",
                "raton 65535 65535 0 0xc001", "raton 0 0 0 0x20", "raton 65535 65535 0 0xc001", "raton 0 0 0 0x8",
                "raton 0 0 -120 0x800", "raton 0 0 -120 0x1000",
                "teclado 0x41 0x0 0x0", "teclado 0x41 0x0 0x2", "teclado 0x31 0x0 0x0",
                "teclado 0x0d 0x0 0x0", "teclado 0x74 0x0 0x0", "teclado 0x26 0x0 0x3",
                "teclado 0xa2 0x0 0x0", "teclado 0x43 0x0 0x0", "teclado 0x43 0x0 0x2", "teclado 0xa2 0x0 0x2",
                "teclado 0x00 0xf1 0x4", "teclado 0x00 0xf1 0x6", "teclado 0x00 0x20ac 0x4", "teclado 0x00 0x20ac 0x6",
                "teclado 0xa0 0x0 0x0",
            };
            // The 6 extra lines are what liberar releases. Their order is not fixed, so they are
            // sorted ordinally before comparing.
            Hasta(() => entradas().Length >= esperadas.Length + 6);
            var todas = entradas();
            Assert.Equal(esperadas, todas.Take(esperadas.Length));
            // «liberar» suelta lo que queda pulsado: las teclas y los botones 1 y 2.
            Assert.Equal(new[] { "raton 0 0 0 0x10", "raton 0 0 0 0x40", "teclado 0x0d 0x0 0x2", "teclado 0x31 0x0 0x2", "teclado 0x74 0x0 0x2", "teclado 0xa0 0x0 0x2" },
                todas.Skip(esperadas.Length).OrderBy(x => x, StringComparer.Ordinal));

            A.Finalizar();
            Srv.Tecnico("{\"t\":\"m\",\"x\":0.5,\"y\":0.5}");
            Thread.Sleep(500);
            // After Finalizar, a move sent then must leave the count unchanged after 500 ms.
            Assert.Equal(esperadas.Length + 6, entradas().Length);
        }
    }
}
