/*
 * Unit tests, with no window and no server, of Archivos.Limpiar and of Agente.Nombre,
 * Agente.Limpio and Agente.Recortar, each checked against fixed inputs and outputs.
 */
using Xunit;

namespace CybeLia.Tests
{
    public class ReglasTests
    {
        /// <summary>
        /// Cases: directory parts dropped, reserved device names prefixed with an underscore,
        /// 'archivo' when nothing is left, the right-to-left override character removed, and
        /// trailing dots and spaces trimmed.
        /// </summary>
        [Theory]
        [InlineData(@"..\..\Windows\malo.exe", "malo.exe")]
        [InlineData("a/b/c.txt", "c.txt")]
        [InlineData("nul.txt", "_nul.txt")]
        [InlineData("COM1", "_COM1")]
        [InlineData("...", "archivo")]
        [InlineData("", "archivo")]
        [InlineData("foto\u202Egpj.exe", "fotogpj.exe")]
        [InlineData("nota. . ", "nota")]
        public void Limpiar_deja_un_nombre_seguro(string nombre, string limpio)
        {
            Assert.Equal(limpio, Archivos.Limpiar(nombre));
        }

        [Fact]
        public void Limpiar_recorta_los_nombres_largos_sin_perder_la_extension()
        {
            // 130 n's plus .pdf become 116 n's plus .pdf, 120 characters in all. A 30-character
            // extension still gives 120. In the last case the cut would split the emoji's
            // surrogate pair, so the whole pair goes and 115 n's remain.
            string largo = Archivos.Limpiar(new string('n', 130) + ".pdf");
            Assert.Equal(new string('n', 116) + ".pdf", largo);
            Assert.Equal(120, Archivos.Limpiar(new string('n', 100) + "." + new string('e', 30)).Length);
            Assert.Equal(new string('n', 115) + ".txt", Archivos.Limpiar(new string('n', 115) + "\uD83D\uDE00" + new string('n', 10) + ".txt"));
        }

        [Fact]
        public void Nombre_Limpio_y_Recortar()
        {
            // null or only blank and zero-width characters give 'Telrara'. Control characters are
            // removed, whitespace runs become one space, and 70 characters are cut to 60 plus an
            // ellipsis.
            Assert.Equal("Telrara", Agente.Nombre(null));
            Assert.Equal("Telrara", Agente.Nombre(" \u200B "));
            Assert.Equal("Ana María", Agente.Nombre("  Ana\u0000 \t María \u2028"));
            Assert.Equal(new string('a', 60) + "…", Agente.Nombre(new string('a', 70)));

            // With true, \r\n and a lone \r both become \n and tabs stay. With false, newlines and
            // tabs are removed. Zero-width spaces go in both cases.
            Assert.Equal("a\nb\tc", Agente.Limpio("a\r\nb\t\u200Bc", true));
            Assert.Equal("a\nb", Agente.Limpio("a\rb", true));
            Assert.Equal("abc", Agente.Limpio("a\nb\tc", false));

            // Text that fits is returned unchanged. Otherwise n characters are kept and an
            // ellipsis is added. In the 60 case the cut would split the surrogate pair, so only
            // the 59 x's remain. null stays null.
            Assert.Equal("abc", Agente.Recortar("abc", 3));
            Assert.Equal("ab…", Agente.Recortar("abc", 2));
            Assert.Equal(new string('x', 59) + "…", Agente.Recortar(new string('x', 59) + "\uD83D\uDE00y", 60));
            Assert.Null(Agente.Recortar(null, 5));
        }
    }
}
