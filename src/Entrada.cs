using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CybeLia
{
    // El ratón y el teclado del técnico, por SendInput. Las coordenadas
    // llegan como fracciones (0..1) del monitor compartido; las teclas, con
    // el «code» del navegador (KeyboardEvent.code). Se apunta lo que queda
    // pulsado para poder soltarlo todo (LiberarTodo).
    internal sealed class Entrada
    {
        private const int Extendida = 0x100;     // marca de tecla extendida en la tabla

        private static readonly Dictionary<string, int> Teclas = CrearTabla();

        private readonly HashSet<int> teclasPulsadas = new HashSet<int>();
        private readonly HashSet<int> botonesPulsados = new HashSet<int>();

        // Botones del navegador (0 izquierdo, 1 central, 2 derecho): bajar y subir.
        private static readonly uint[] Bajar = { Nativo.MOUSEEVENTF_LEFTDOWN, Nativo.MOUSEEVENTF_MIDDLEDOWN, Nativo.MOUSEEVENTF_RIGHTDOWN };
        private static readonly uint[] Subir = { Nativo.MOUSEEVENTF_LEFTUP, Nativo.MOUSEEVENTF_MIDDLEUP, Nativo.MOUSEEVENTF_RIGHTUP };

        public void Mover(double x, double y, Rectangle area)
        {
            if (double.IsNaN(x) || double.IsNaN(y)) return;
            Enviar(Posicion(x, y, area));
        }

        public void Boton(int b, bool abajo, double x, double y, Rectangle area)
        {
            if (b < 0 || b > 2 || double.IsNaN(x) || double.IsNaN(y)) return;
            Enviar(Posicion(x, y, area), Raton(0, 0, 0, abajo ? Bajar[b] : Subir[b]));
            if (abajo) botonesPulsados.Add(b); else botonesPulsados.Remove(b);
        }

        // 120 por paso. En el navegador dy > 0 baja; en Windows, sube.
        public void Rueda(int dy, int dx)
        {
            if (dy != 0) Enviar(Raton(0, 0, unchecked((uint)-dy), Nativo.MOUSEEVENTF_WHEEL));
            if (dx != 0) Enviar(Raton(0, 0, unchecked((uint)dx), Nativo.MOUSEEVENTF_HWHEEL));
        }

        public void Tecla(string codigo, bool abajo)
        {
            int tecla;
            if (codigo == null || !Teclas.TryGetValue(codigo, out tecla)) return;
            Enviar(Teclado(tecla, abajo));
            if (abajo) teclasPulsadas.Add(tecla); else teclasPulsadas.Remove(tecla);
        }

        // Se pulsan en orden y se sueltan al revés (Ctrl+C: Ctrl, C, suelta C, suelta Ctrl).
        public void Combo(string[] teclas)
        {
            foreach (string t in teclas) Tecla(t, true);
            for (int i = teclas.Length - 1; i >= 0; i--) Tecla(teclas[i], false);
        }

        // Escribe el texto tal cual, carácter a carácter (Unicode).
        public void Texto(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            var lista = new List<Nativo.INPUT>();
            foreach (char c in s)
            {
                lista.Add(Unicode(c, 0));
                lista.Add(Unicode(c, Nativo.KEYEVENTF_KEYUP));
            }
            Enviar(lista.ToArray());
        }

        public void LiberarTodo()
        {
            var lista = new List<Nativo.INPUT>();
            foreach (int t in teclasPulsadas) lista.Add(Teclado(t, false));
            foreach (int b in botonesPulsados) lista.Add(Raton(0, 0, 0, Subir[b]));
            teclasPulsadas.Clear();
            botonesPulsados.Clear();
            if (lista.Count > 0) Enviar(lista.ToArray());
        }

        // ---------------------------------------------------- entradas de SendInput

        // Movimiento absoluto, en las unidades de SendInput (0..65535 sobre el escritorio virtual).
        private static Nativo.INPUT Posicion(double x, double y, Rectangle area)
        {
            x = Math.Max(0, Math.Min(1, x));
            y = Math.Max(0, Math.Min(1, y));
            Rectangle escritorio = SystemInformation.VirtualScreen;
            double px = area.X + x * (area.Width - 1) - escritorio.X;
            double py = area.Y + y * (area.Height - 1) - escritorio.Y;
            int dx = (int)Math.Round(px * 65535 / Math.Max(1, escritorio.Width - 1));
            int dy = (int)Math.Round(py * 65535 / Math.Max(1, escritorio.Height - 1));
            return Raton(dx, dy, 0, Nativo.MOUSEEVENTF_MOVE | Nativo.MOUSEEVENTF_ABSOLUTE | Nativo.MOUSEEVENTF_VIRTUALDESK);
        }

        private static Nativo.INPUT Raton(int dx, int dy, uint datos, uint flags)
        {
            var i = new Nativo.INPUT { type = Nativo.INPUT_MOUSE };
            i.u.mi = new Nativo.MOUSEINPUT { dx = dx, dy = dy, mouseData = datos, dwFlags = flags };
            return i;
        }

        private static Nativo.INPUT Teclado(int tecla, bool abajo)
        {
            uint flags = (abajo ? 0 : Nativo.KEYEVENTF_KEYUP) | ((tecla & Extendida) != 0 ? Nativo.KEYEVENTF_EXTENDEDKEY : 0);
            var i = new Nativo.INPUT { type = Nativo.INPUT_KEYBOARD };
            i.u.ki = new Nativo.KEYBDINPUT { wVk = (ushort)(tecla & 0xFF), dwFlags = flags };
            return i;
        }

        private static Nativo.INPUT Unicode(char c, uint flags)
        {
            var i = new Nativo.INPUT { type = Nativo.INPUT_KEYBOARD };
            i.u.ki = new Nativo.KEYBDINPUT { wScan = c, dwFlags = Nativo.KEYEVENTF_UNICODE | flags };
            return i;
        }

        private static void Enviar(params Nativo.INPUT[] entradas)
        {
            Nativo.SendInput((uint)entradas.Length, entradas, Marshal.SizeOf(typeof(Nativo.INPUT)));
        }

        // ---------------------------------------------------- tabla de teclas

        // «code» del navegador → tecla virtual de Windows (con la marca de extendida).
        private static Dictionary<string, int> CrearTabla()
        {
            var t = new Dictionary<string, int>();
            for (char c = 'A'; c <= 'Z'; c++) t["Key" + c] = c;
            for (int i = 0; i <= 9; i++) { t["Digit" + i] = 0x30 + i; t["Numpad" + i] = 0x60 + i; }
            for (int i = 1; i <= 24; i++) t["F" + i] = 0x6F + i;
            int[] normales =
            {
                0x08, 0x09, 0x0D, 0x13, 0x14, 0x1B, 0x20, 0x2C, 0x91, 0xA0, 0xA1, 0xA2, 0xA4,
                0x6A, 0x6B, 0x6D, 0x6E, 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE, 0xE2
            };
            string[] nombresNormales =
            {
                "Backspace", "Tab", "Enter", "Pause", "CapsLock", "Escape", "Space", "PrintScreen", "ScrollLock",
                "ShiftLeft", "ShiftRight", "ControlLeft", "AltLeft",
                "NumpadMultiply", "NumpadAdd", "NumpadSubtract", "NumpadDecimal", "Semicolon", "Equal", "Comma", "Minus", "Period", "Slash",
                "Backquote", "BracketLeft", "Backslash", "BracketRight", "Quote", "IntlBackslash"
            };
            for (int i = 0; i < normales.Length; i++) t[nombresNormales[i]] = normales[i];
            int[] extendidas = { 0xA3, 0xA5, 0x5B, 0x5C, 0x5D, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E, 0x24, 0x23, 0x21, 0x22, 0x90, 0x6F, 0x0D };
            string[] nombresExtendidas =
            {
                "ControlRight", "AltRight", "MetaLeft", "MetaRight", "ContextMenu", "ArrowLeft", "ArrowUp", "ArrowRight", "ArrowDown",
                "Insert", "Delete", "Home", "End", "PageUp", "PageDown", "NumLock", "NumpadDivide", "NumpadEnter"
            };
            for (int i = 0; i < extendidas.Length; i++) t[nombresExtendidas[i]] = extendidas[i] | Extendida;
            return t;
        }
    }
}
