using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CybeLia.Tests
{
    public class SesionTests : Prueba
    {
        private string Estado { get { return Campo<string>(V, "estado"); } }

        [Fact]
        public void Arranque_muestra_el_codigo_agrupado_y_espera()
        {
            Abrir();
            Assert.Equal("hola", Srv.Mensaje("hola")["t"]);
            Hasta(() => Estado == "Esperando a que Telrara se conecte");
            string codigo = Campo<string>(V, "codigo");
            Assert.Matches("^[0-9]{9}$", codigo);
            string visto = (string)typeof(VentanaPrincipal).GetMethod("Agrupar", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { codigo });
            Assert.Equal(codigo.Substring(0, 3) + " " + codigo.Substring(3, 3) + " " + codigo.Substring(6), visto);
        }
    }
}
