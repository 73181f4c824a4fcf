using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SellaTro.Licenca;
using Xunit;

namespace SellaTro.Testes
{
    // Licença: teste de 14 dias, recusas do servidor e conferência de tokens. Nenhuma chave é feita aqui.
    public class TestesLicenca
    {
        /// <summary>
        /// Fixed build date passed to every status query.
        /// </summary>
        private static readonly DateTime Compilacao = new DateTime(2026, 12, 1);

        // Uma chave bem formada (o servidor de teste recusa todas): o caractere final confere os outros.
        public static string ChaveBemFormada()
        {
            // Tries all 36 final characters until the check character accepts one. It throws if
            // none does.
            const string alfabeto = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            foreach (char c in alfabeto)
            {
                string chave = "RP-AB12C-D34EF-56GH7-J8KL" + c;
                if (ChaveLicenca.VerificadorValido(chave)) return chave;
            }
            throw new InvalidOperationException();
        }

        private static ClienteLicenca Cliente(string arquivo, Func<long> relogio, string baseUrl)
        {
            // Passing null removes the variable.
            Environment.SetEnvironmentVariable(TransporteHttps.VariavelUrl, baseUrl);
            return new ClienteLicenca(new TransporteHttps("1.0.0"), new ArmazemLicenca(arquivo), ChavesConhecidas.Producao(),
                "1.0.0", () => "dev-de-teste", relogio, null);
        }

        [Fact]
        public void TesteDe14DiasVenceNaoVoltaComORelogioEArquivoIlegivelNaoDaTeste()
        {
            string arquivo = Path.Combine(Apoio.PastaTemporaria(), "licenca.dat");
            long agora = ClienteLicenca.AgoraUnix();
            // A file that does not exist yet starts a 14-day trial.
            var cliente = Cliente(arquivo, () => agora, null);
            SituacaoLicenca s = cliente.ObterSituacao(Compilacao);
            Assert.Equal(EstadoLicenca.Teste, s.Estado);
            Assert.Equal(14, s.DiasRestantes);
            Assert.False(s.BloqueiaFuncaoPaga);

            // 15 days later, the trial has expired.
            agora += 15 * 86400;
            s = cliente.ObterSituacao(Compilacao);
            Assert.Equal(EstadoLicenca.TesteVencido, s.Estado);
            Assert.True(s.BloqueiaFuncaoPaga);
            // Moving the clock back to day 5 must not revive the trial.
            agora -= 10 * 86400;
            Assert.Equal(EstadoLicenca.TesteVencido, cliente.ObterSituacao(Compilacao).Estado);

            // An unreadable file gives no license and no fresh trial.
            File.WriteAllText(arquivo, "não é uma licença");
            s = cliente.ObterSituacao(Compilacao);
            Assert.Equal(EstadoLicenca.SemLicenca, s.Estado);
            Assert.True(s.ArquivoIlegivel);
            Assert.True(s.BloqueiaFuncaoPaga);
        }

        [Fact]
        public void AtivacaoRecusadaPeloServidorEChaveMalformadaNemSai()
        {
            string arquivo = Path.Combine(Apoio.PastaTemporaria(), "licenca.dat");
            // Each request takes the next queued reply, so replies are consumed in request order.
            var respostas = new Queue<(int, string, string)>(new[]
            {
                (403, "{\"erro\":{\"codigo\":\"CHAVE_INVALIDA\",\"mensagem\":\"Chave desconhecida.\"}}", (string)null),
                (409, "{\"erro\":{\"codigo\":\"LIMITE_DE_PCS\",\"mensagem\":\"Limite.\"}}", null),
                (429, "{\"erro\":{\"codigo\":\"MUITAS_TENTATIVAS\",\"mensagem\":\"Espere.\"}}", "Retry-After: 120\r\n"),
            });
            using (var srv = new Apoio.ServidorHttp((caminho, corpo) =>
            {
                var r = respostas.Dequeue();
                return (r.Item1, Encoding.UTF8.GetBytes(r.Item2), r.Item3);
            }))
            {
                var cliente = Cliente(arquivo, null, srv.Base);
                // A malformed key is refused locally: no request reaches the server and no reply
                // is used.
                Assert.Equal(TipoResultadoLicenca.ChaveRecusada, cliente.Ativar("RP-AAAAA").Tipo);
                Assert.Empty(srv.Pedidos);

                string chave = ChaveBemFormada();
                // Lowercase text with spaces must reach the server as the uppercase key with
                // dashes.
                ResultadoLicenca r = cliente.Ativar(chave.ToLowerInvariant().Replace("-", " "));
                Assert.Equal(TipoResultadoLicenca.ChaveRecusada, r.Tipo);
                Assert.Equal("Chave desconhecida.", r.MensagemParaUsuario);
                Assert.StartsWith("/ativacoes {", srv.Pedidos[0]);
                Assert.Contains("\"chave\":\"" + chave + "\"", srv.Pedidos[0]);
                Assert.Equal(TipoResultadoLicenca.LimiteDePcs, cliente.Ativar(chave).Tipo);
                r = cliente.Ativar(chave);
                Assert.Equal(TipoResultadoLicenca.MuitasTentativas, r.Tipo);
                // The Retry-After header of 120 is exposed in seconds.
                Assert.Equal(120, r.RetryAfterSegundos);
            }
            // Nothing is expected to listen on port 1, so activation ends without a reply.
            var semServidor = Cliente(arquivo, null, "http://127.0.0.1:1");
            Assert.Equal("SEM_RESPOSTA", semServidor.Ativar(ChaveBemFormada()).Codigo);
            // With no stored token, release fails before any request.
            Assert.Equal("SEM_TOKEN", semServidor.Liberar().Codigo);
        }

        [Fact]
        public void TokenMalformadoVersaoOuKidDesconhecidosSaoRecusados()
        {
            var chaves = new Dictionary<string, byte[]> { { "k1", new byte[] { 1, 2, 3 } } };
            // This payload passes format checks, so later checks are reached.
            string p = "eyJwcm9kIjoic2VsbGF0cm8ifQ";
            // Rejections are checked in order: format, version, key id, then signature. Each token
            // fails at a different step.
            Assert.Equal(MotivoToken.Formato, VerificadorToken.Verificar("lixo", "sellatro", "d", chaves).Motivo);
            Assert.Equal(MotivoToken.Formato, VerificadorToken.Verificar("v1.k1.%%%.AAAA", "sellatro", "d", chaves).Motivo);
            Assert.Equal(MotivoToken.Versao, VerificadorToken.Verificar("v2.k1." + p + ".AAAA", "sellatro", "d", chaves).Motivo);
            Assert.Equal(MotivoToken.KidDesconhecido, VerificadorToken.Verificar("v1.k9." + p + ".AAAA", "sellatro", "d", chaves).Motivo);
            Assert.Equal(MotivoToken.Assinatura, VerificadorToken.Verificar("v1.k1." + p + ".AAAA", "sellatro", "d", chaves).Motivo);
        }
    }
}
