using System;
using System.IO;
using System.Text;
using SellaTro.Geo;
using SellaTro.Host;
using SellaTro.Rede;
using Xunit;

namespace SellaTro.Testes
{
    // Geo, assinatura de rede e linha do log de eventos.
    public class TestesBase
    {
        /// <summary>
        /// The test database must give a country and city for public addresses, and null for a
        /// private-range address and for a public one it does not cover.
        /// </summary>
        [Fact]
        public void BaseGeoLocalizaIpPublicoERecusaOResto()
        {
            string pasta = Apoio.PastaTemporaria();
            string caminho = Path.Combine(pasta, BaseGeo.NomeArquivo);
            File.WriteAllBytes(caminho, Apoio.BaseDeTeste());
            using (var b = BaseGeo.Abrir(caminho))
            {
                LocalIp l = b.Localizar("8.8.8.8");
                Assert.Equal("US", l.Pais);
                Assert.Equal("Mountain View", l.Cidade);
                // Longitude is compared to 3 decimal places.
                Assert.Equal(-122.1, l.Longitude, 3);
                Assert.Equal("BR", b.Localizar("142.251.1.1").Pais);
                Assert.Null(b.Localizar("192.168.0.10"));
                Assert.Null(b.Localizar("9.9.9.9"));
                Assert.Equal(new DateTime(2025, 12, 1), b.DataBase.Date);
            }
            string lixo = Path.Combine(pasta, "lixo.mmdb");
            // 4000 bytes of 'x' have no database structure, so opening must throw
            // InvalidDataException rather than return a base.
            File.WriteAllBytes(lixo, Encoding.ASCII.GetBytes(new string('x', 4000)));
            Assert.Throws<InvalidDataException>(() => BaseGeo.Abrir(lixo));
        }

        [Fact]
        public void AssinaturaDeRedeEhSha256SalgadoDoMac()
        {
            // The expected value pins the exact output, 32 hex characters. Any change to the salt,
            // the input bytes or the output length breaks it.
            Assert.Equal("b17f5f3ecbc2d8d26a90603bfeadfa5a", AssinaturaRede.Hash(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }));
        }

        [Fact]
        public void LinhaDoLogEscapaJsonNaOrdemFixa()
        {
            // A millisecond value of 6 must print as ".006". "acao" is still written, empty, when
            // no action is given. Quote, backslash, newline and control characters are escaped as
            // JSON.
            string linha = Comum.LinhaEvento(new DateTime(2026, 1, 2, 3, 4, 5, 6), "FALHA", "bandeja", "a\"b\\c\nd\u0001");
            Assert.Equal("{\"ts\":\"2026-01-02T03:04:05.006\",\"nivel\":\"FALHA\",\"origem\":\"bandeja\",\"acao\":\"\",\"texto\":\"a\\\"b\\\\c\\nd\\u0001\"}", linha);
            // A quoted program path with spaces counts as one token. Surrounding whitespace is
            // trimmed, and a bare program name leaves an empty string.
            Assert.Equal("--sair", Comum.RestoDaLinhaDeComando("\"C:\\Program Files\\SellaTro.exe\" --sair"));
            Assert.Equal("--sair", Comum.RestoDaLinhaDeComando("  /opt/SellaTro.exe   --sair "));
            Assert.Equal("", Comum.RestoDaLinhaDeComando("SellaTro.exe"));
        }
    }
}
