using System;
using System.Collections.Generic;
using System.Drawing;

namespace SellaTro
{
    // Tema escuro de todas as janelas: cores, escala de DPI e fontes compartilhadas.
    // Medidas em pixels lógicos de 96 dpi; fontes em pontos.
    public static class Tema
    {
        public static readonly Color Fundo = C(0x111418);
        public static readonly Color FundoCabecalho = C(0x161A1F);
        public static readonly Color FundoDica = C(0x1E232A);
        public static readonly Color Cartao = C(0x181C22);
        public static readonly Color CartaoInterno = C(0x1F242B);
        public static readonly Color FundoBotao = C(0x232931);
        public static readonly Color BordaBotao = C(0x343C46);
        public static readonly Color Borda = C(0x2A3038);
        public static readonly Color BordaInterna = C(0x242A31);
        public static readonly Color Separador = C(0x1F242A);
        public static readonly Color Selecao = C(0x26303B);
        public static readonly Color Hover = C(0x1C2229);
        public static readonly Color Foco = C(0x60A5FA);
        public static readonly Color TextoPrimario = C(0xE6E9ED);
        public static readonly Color TextoSecundario = C(0xA3ABB5);
        public static readonly Color TextoMudo = C(0x6B7480);
        public static readonly Color TextoSobreVerde = C(0x04120C);
        public static readonly Color Verde = C(0x34D399);
        public static readonly Color VerdeForte = C(0x10B981);
        public static readonly Color Ambar = C(0xF59E0B);
        public static readonly Color Vermelho = C(0xF87171);
        public static readonly Color Azul = C(0x3B82F6);
        public static readonly Color AzulClaro = C(0x93C5FD);

        // Uma cor por categoria (0..6) de ModeloServicos; -1 é "Outros"/"Direto", -2 "Pelo proxy".
        private static readonly Color[] Series =
        {
            C(0x60A5FA), C(0x34D399), C(0xA78BFA), C(0xF59E0B), C(0xF472B6), C(0x22D3EE), C(0xFB923C)
        };

        private static readonly Dictionary<string, Font> fontes = new Dictionary<string, Font>();
        private static float escala;

        public static float Escala
        {
            get
            {
                // Zero means the scale has not been measured yet. It is kept at 1 or more, so D
                // never shrinks below 96 dpi sizes. At 144 dpi the scale is 1.5 and D(10) is 15.
                if (escala <= 0f)
                {
                    try
                    {
                        using (var bmp = new Bitmap(1, 1))
                        using (var g = Graphics.FromImage(bmp)) escala = Math.Max(1f, g.DpiX / 96f);
                    }
                    catch (Exception)
                    {
                        // If no Graphics can be created, the scale falls back to 1 and stays
                        // there.
                        escala = 1f;
                    }
                }
                return escala;
            }
        }

        /// <summary>
        /// D rounds to whole pixels, while F keeps the fraction for drawing.
        /// </summary>
        public static int D(float logico) { return (int)Math.Round(logico * Escala); }
        public static float F(float logico) { return logico * Escala; }

        /// <summary>
        /// Takes 0xRRGGBB with alpha always 255. Bits above 24 are ignored. For example, 0x102030
        /// gives R 16, G 32, B 48.
        /// </summary>
        public static Color C(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF); }

        public static Color Mistura(Color a, Color b, float t)
        {
            // t is clamped to 0..1, so every channel stays within 0..255. Halfway between 0 and
            // 200 gives 100.
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * t), (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        // Tom fraco da cor sobre o fundo, opaco.
        public static Color Tinta(Color cor, float alfa) { return Mistura(Fundo, cor, alfa); }

        public static Color CorSerie(int slot, Color corPlaca)
        {
            if (slot == -2) return corPlaca;
            if (slot < 0) return TextoMudo;
            // Slots of 7 or more wrap around, so slot 9 uses colour 2. Slot -2 takes the caller's
            // card colour, and any other negative slot gets muted text.
            return Series[slot % Series.Length];
        }

        public static Color Cor(string chave)
        {
            // A null key counts as empty and gets the primary text colour.
            switch (chave ?? "")
            {
                case "ok": return Verde;
                case "aviso": return Ambar;
                case "falha": return Vermelho;
                case "mudo": return TextoMudo;
                case "info": return AzulClaro;
                default: return TextoPrimario;
            }
        }

        public static Color CorNivel(string nivel)
        {
            // Levels are matched case-insensitively. Null or unknown levels get secondary text.
            switch ((nivel ?? "").ToUpperInvariant())
            {
                case "FALHA": return Vermelho;
                case "AVISO": return Ambar;
                case "OK": return Verde;
                default: return TextoSecundario;
            }
        }

        public static Font Sans(float pontos) { return Fonte("Segoe UI", pontos, FontStyle.Regular); }
        public static Font SansSemi(float pontos) { return Fonte("Segoe UI Semibold", pontos, FontStyle.Regular); }
        public static Font SansSublinhada(float pontos) { return Fonte("Segoe UI", pontos, FontStyle.Underline); }
        public static Font Mono(float pontos) { return Fonte("Consolas", pontos, FontStyle.Regular); }
        public static Font MonoSemi(float pontos) { return Fonte("Consolas", pontos, FontStyle.Bold); }
        public static Font Icones(float pontos) { return Fonte("Segoe MDL2 Assets", pontos, FontStyle.Regular); }

        // Fontes ficam em cache: os chamadores pedem a cada pintura e nunca as descartam.
        private static Font Fonte(string familia, float pontos, FontStyle estilo)
        {
            // Style is part of the key, so the same family and size in two styles are cached as
            // separate fonts.
            string chave = familia + "|" + pontos + "|" + (int)estilo;
            // The dictionary is not thread-safe, so lookup and insert happen under one lock.
            // Cached fonts are never disposed, and each distinct size adds an entry.
            lock (fontes)
            {
                Font f;
                if (!fontes.TryGetValue(chave, out f))
                {
                    f = new Font(familia, pontos, estilo, GraphicsUnit.Point);
                    fontes[chave] = f;
                }
                return f;
            }
        }
    }
}
