using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SellaTro
{
    // Constantes e chamadas do Windows usadas pelas janelas (user32, dwmapi).
    public static class Nativo
    {
        public const int WM_NCHITTEST = 0x84;
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCLIENT = 1;
        public const int HTCAPTION = 2;
        public const int HTTOP = 12;
        public const int HTBOTTOM = 15;
        public const int HTTRANSPARENT = -1;
        public const int CS_DROPSHADOW = 0x20000;
        public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        public const int DWMWA_BORDER_COLOR = 34;
        public const int DWMWCP_ROUND = 2;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tamanho);

        // Ponto de tela de um lParam (palavras baixa e alta com sinal).
        public static Point Ponto(IntPtr lParam)
        {
            // lParam packs two signed 16-bit screen coordinates.
            long v = lParam.ToInt64();
            // The casts to short keep negative values, which appear on monitors left of or above
            // the primary one.
            return new Point((short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF));
        }
    }
}
