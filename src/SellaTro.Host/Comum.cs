using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SellaTro.Host {
  // Helpers compartilhados pelos hosts de sistema: textos, pastas e log.
  public static class Comum {
    public const string NomeApp = "Sellatro";

    // Pasta e arquivo do log de eventos, dentro de LocalApplicationData.
    private const string PastaEstado = "sellatro";
    private const string ArquivoEventos = "eventos.jsonl";

    /// <summary>
    /// The same format BandejaRede parses when reloading eventos.jsonl. It is local time with no
    /// zone.
    /// </summary>
    private const string FormatoHora = "yyyy-MM-ddTHH:mm:ss.fff";

    // Antivirus e indexador seguram arquivo por instantes: nao derrubar o chamador por isso.
    private const int TentativasGravar = 5;
    private const int EsperaEntreTentativasMs = 40;

    public static string PastaDoEstado() {
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        PastaEstado);
    }

    // Uma linha JSON por evento, com os campos sempre na mesma ordem.
    public static string LinhaEvento(DateTime hora, string nivel, string origem, string texto) {
      // "acao" is always written empty.
      return "{\"ts\":\"" + hora.ToString(FormatoHora, CultureInfo.InvariantCulture) +
        "\",\"nivel\":\"" + Json(nivel) +
        "\",\"origem\":\"" + Json(origem) +
        "\",\"acao\":\"\",\"texto\":\"" + Json(texto) + "\"}";
    }

    // Escapa conforme a RFC 8259. Os outros caracteres de controle seguem por \u
    // para o resultado ser JSON de fato, nao so convencao local.
    public static string Json(string s) {
      // null gives the same result as an empty string.
      if (s == null) return "";
      var sb = new StringBuilder(s.Length + 8);
      foreach (char c in s) {
        if (c == '"') { sb.Append("\\\""); continue; }
        if (c == '\\') { sb.Append("\\\\"); continue; }
        if (c == '\n') { sb.Append("\\n"); continue; }
        if (c == '\r') { sb.Append("\\r"); continue; }
        if (c == '\t') { sb.Append("\\t"); continue; }
        if (c < ' ') { sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); continue; }
        sb.Append(c);
      }
      return sb.ToString();
    }

    public static bool RegistrarEvento(string nivel, string origem, string texto) {
      string pasta = PastaDoEstado();
      string linha = LinhaEvento(DateTime.Now, nivel, origem, texto) + "\n";
      // Up to 5 tries, 40 ms apart, so about 200 ms of waiting at most before giving up.
      for (int tentativa = 1; tentativa <= TentativasGravar; tentativa++) {
        try {
          Directory.CreateDirectory(pasta);
          File.AppendAllText(Path.Combine(pasta, ArquivoEventos), linha, new UTF8Encoding(false));
          return true;
        } catch (IOException) {
          Thread.Sleep(EsperaEntreTentativasMs);
        } catch (UnauthorizedAccessException) {
          return false;
        }
      }
      return false;
    }

    // O que vem depois do nome do programa na linha de comandos do processo,
    // ou "" quando nao veio nada. Trata aspas, que mudam onde o nome termina.
    public static string RestoDaLinhaDeComando(string linha) {
      if (string.IsNullOrEmpty(linha)) return "";
      int i = 0;
      while (i < linha.Length && linha[i] == ' ') i++;
      if (i < linha.Length && linha[i] == '"') {
        int fim = linha.IndexOf('"', i + 1);
        // With an unclosed quote the whole line is the name, so the result is "".
        i = fim < 0 ? linha.Length : fim + 1;
      } else {
        while (i < linha.Length && linha[i] != ' ' && linha[i] != '\t') i++;
      }
      return linha.Substring(i).Trim();
    }
  }
}
