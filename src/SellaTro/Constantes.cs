/*
 * Declares shared enumerations and string constants: a report lifecycle state, a set of icon glyph
 * strings, button style choices and a sort key for services. None of these types holds state or
 * runs code, so other code only reads values from them.
 */
using System.Windows.Forms;

namespace SellaTro
{
    /// <summary>
    /// Members take the implicit values 0 to 3 in declaration order, so Inicial is what an
    /// unassigned field of this type holds.
    /// </summary>
    public enum EstadoRelatorio
    {
        Inicial,
        Gerando,
        Concluido,
        Falha
    }

    /// <summary>
    /// Each constant is a single private-use Unicode character, which shows as an icon only in a
    /// font that maps that code point.
    /// </summary>
    public static class Glifos
    {
        public const string Globo = "\uE774";
        public const string Escudo = "\uEA18";

        public const string EscudoAlerta = "\uE730";

        public const string Marca = "\uE73E";
        public const string Atualizar = "\uE72C";

        public const string Pasta = "\uE8B7";
        public const string Fixar = "\uE718";

        public const string Fixado = "\uE840";
        public const string Abaixo = "\uE70D";
        public const string Acima = "\uE70E";

        public const string Fechar = "\uE8BB";

        public const string Energia = "\uE7E8";

        public const string Chave = "\uE90F";
        public const string Cadeado = "\uE72E";

        public const string CadeadoAberto = "\uE785";
        public const string Info = "\uE946";

        public const string Aviso = "\uE7BA";
        public const string Copiar = "\uE8C8";
        public const string Contraste = "\uE793";
        public const string Olho = "\uE7B3";
        public const string OlhoRiscado = "\uED1A";
        public const string Wifi = "\uE701";
        public const string Minimizar = "\uE921";
        public const string Maximizar = "\uE922";
        public const string Restaurar = "\uE923";
        public const string Historico = "\uE81C";
        public const string Imagem = "\uE722";
        public const string Relatorio = "\uE9F9";
    }

    public enum EstiloBotao
    {
        Neutro,
        Primario,
        Alerta,
        Perigo,
        Fantasma,
        Aviso
    }

    public enum OrdemServicos
    {
        Total,
        Recebendo,
        Enviando,
        Conexoes,
        Nome
    }
}
