// SUBSTITUTO (stub): a API de hospedagem do Windows PowerShell (System.Management.Automation) não
// existe para o Mono. Este assembly traz só os membros que SellaTro.Host.Bandeja chama, e o Invoke
// executa de fato o script que recebe, para as instruções que bandeja-rede.ps1 usa:
//   param([switch]$X)                      ligado pelos AddParameter
//   [Namespace.Tipo]::Metodo(argumentos)   chamada estática num tipo carregado no processo;
//                                          argumentos: $X.IsPresent, $true, $false, números, 'textos', "textos"
//   exit <essa chamada> | exit <número>    define LASTEXITCODE e encerra
// Comentários (#) e linhas em branco são ignorados; qualquer outra coisa é um RuntimeException
// (erro de análise), como o PowerShell pararia.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Management.Automation.Runspaces;

namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy { Unrestricted, RemoteSigned, AllSigned, Restricted, Default, Bypass, Undefined }
}

namespace System.Management.Automation
{
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    public class RuntimeException : Exception
    {
        public RuntimeException(string mensagem) : base(mensagem) { }
        public RuntimeException(string mensagem, Exception interna) : base(mensagem, interna) { }
    }

    public sealed class PowerShell : IDisposable
    {
        private string comando;
        private readonly HashSet<string> parametros = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private PowerShell() { }

        public static PowerShell Create() { return new PowerShell(); }

        public Runspace Runspace { get; set; }
        public bool HadErrors { get; private set; }

        public PowerShell AddCommand(string caminho) { comando = caminho; return this; }
        public PowerShell AddParameter(string nome) { parametros.Add(nome); return this; }

        private static readonly Regex Param = new Regex(@"^param\s*\((.*)\)$", RegexOptions.IgnoreCase);
        private static readonly Regex Chave = new Regex(@"^\[switch\]\s*\$(\w+)$", RegexOptions.IgnoreCase);
        private static readonly Regex Chamada = new Regex(@"^\[([\w.]+)\]::(\w+)\s*\((.*)\)$");
        private static readonly Regex Exit = new Regex(@"^exit(?:\s+(.*))?$", RegexOptions.IgnoreCase);

        public System.Collections.ObjectModel.Collection<object> Invoke()
        {
            if (Runspace == null) throw new InvalidOperationException("Runspace não definido.");
            var saida = new System.Collections.ObjectModel.Collection<object>();
            var variaveis = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string[] linhas = File.ReadAllLines(comando);
            bool inicio = true;
            foreach (string bruta in linhas)
            {
                string linha = bruta.Trim();
                if (linha.Length == 0 || linha.StartsWith("#")) continue;
                Match m = Param.Match(linha);
                if (m.Success && inicio)
                {
                    foreach (string p in m.Groups[1].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Match c = Chave.Match(p.Trim());
                        if (!c.Success) throw Erro(linha);
                        variaveis[c.Groups[1].Value] = parametros.Contains(c.Groups[1].Value);
                    }
                    inicio = false;
                    continue;
                }
                inicio = false;
                m = Exit.Match(linha);
                string expressao = m.Success ? m.Groups[1].Value.Trim() : linha;
                object valor;
                try
                {
                    valor = expressao.Length == 0 ? 0 : Avaliar(expressao, variaveis, linha);
                }
                catch (TargetInvocationException erro)
                {
                    // Erro de método encerra só a instrução, como no PowerShell.
                    HadErrors = true;
                    Console.Error.WriteLine(erro.InnerException);
                    continue;
                }
                if (m.Success)
                {
                    int codigo;
                    Runspace.Variaveis["LASTEXITCODE"] = valor is int ? (int)valor :
                        int.TryParse(Convert.ToString(valor, CultureInfo.InvariantCulture), out codigo) ? codigo : 0;
                    return saida;
                }
                if (valor != null) saida.Add(valor);
            }
            return saida;
        }

        private static object Avaliar(string expressao, Dictionary<string, bool> variaveis, string linha)
        {
            Match c = Chamada.Match(expressao);
            if (!c.Success) return Literal(expressao, variaveis, linha);
            Type tipo = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                tipo = a.GetType(c.Groups[1].Value, false, true);
                if (tipo != null) break;
            }
            if (tipo == null) throw new RuntimeException("Tipo não encontrado: [" + c.Groups[1].Value + "].");
            var args = new List<object>();
            foreach (string a in Regex.Split(c.Groups[3].Value, @",(?=(?:[^'""]*['""][^'""]*['""])*[^'""]*$)"))
                if (a.Trim().Length > 0) args.Add(Literal(a.Trim(), variaveis, linha));
            foreach (MethodInfo metodo in tipo.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (!string.Equals(metodo.Name, c.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) continue;
                ParameterInfo[] ps = metodo.GetParameters();
                if (ps.Length != args.Count) continue;
                var convertidos = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) convertidos[i] = Convert.ChangeType(args[i], ps[i].ParameterType, CultureInfo.InvariantCulture);
                return metodo.Invoke(null, convertidos);
            }
            throw new RuntimeException("Método não encontrado: [" + c.Groups[1].Value + "]::" + c.Groups[2].Value + ".");
        }

        private static object Literal(string texto, Dictionary<string, bool> variaveis, string linha)
        {
            if (texto.Equals("$true", StringComparison.OrdinalIgnoreCase)) return true;
            if (texto.Equals("$false", StringComparison.OrdinalIgnoreCase)) return false;
            Match v = Regex.Match(texto, @"^\$(\w+)\.IsPresent$", RegexOptions.IgnoreCase);
            if (v.Success && variaveis.ContainsKey(v.Groups[1].Value)) return variaveis[v.Groups[1].Value];
            int n;
            if (int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            if (texto.Length >= 2 && (texto[0] == '\'' || texto[0] == '"') && texto[texto.Length - 1] == texto[0])
                return texto.Substring(1, texto.Length - 2);
            throw Erro(linha);
        }

        private static RuntimeException Erro(string linha)
        {
            return new RuntimeException("Erro de análise do script: '" + linha + "' não é uma instrução reconhecida.");
        }

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public sealed class InitialSessionState
    {
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
        public Microsoft.PowerShell.ExecutionPolicy ExecutionPolicy { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState estado) { return new Runspace(); }
    }

    public sealed class Runspace : IDisposable
    {
        internal readonly Dictionary<string, object> Variaveis = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Runspace() { SessionStateProxy = new SessionStateProxy(this); }

        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public SessionStateProxy SessionStateProxy { get; private set; }

        public void Open() { }
        public void Dispose() { }
    }

    public sealed class SessionStateProxy
    {
        private readonly Runspace runspace;

        internal SessionStateProxy(Runspace runspace) { this.runspace = runspace; }

        public object GetVariable(string nome)
        {
            object v;
            return runspace.Variaveis.TryGetValue(nome, out v) ? v : null;
        }
    }
}
