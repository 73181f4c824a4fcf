using System;
using System.IO;
using SellaTro.Host;
using Xunit;

namespace SellaTro.Testes
{
    // O início pelo script, o --sair de outro processo, as preferências e a lista de eventos da bandeja.
    public class TestesBandeja
    {
        private static readonly string PastaExe = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void BandejaSobePeloScriptEUmSairDeOutroProcessoAEncerra()
        {
            string estado = Apoio.NovoEstado();
            string pid = Path.Combine(estado, "bandeja.pid");
            using (var bandeja = Apoio.Programa(PastaExe, ""))
            {
                // The pid file appears only once the tray is up.
                Assert.True(Apoio.Esperar(() => File.Exists(pid)), "a bandeja não subiu");
                // A second start while the tray runs must exit 0 and leave the pid file unchanged.
                using (var segunda = Apoio.Programa(PastaExe, ""))
                {
                    Assert.True(segunda.WaitForExit(20000), "segunda");
                    Assert.Equal(0, segunda.ExitCode);
                }
                Assert.Equal(bandeja.Id.ToString(), File.ReadAllText(pid).Trim());
                using (var sair = Apoio.Programa(PastaExe, "--sair"))
                {
                    Assert.True(sair.WaitForExit(30000), "sair");
                    Assert.Equal(0, sair.ExitCode);
                }
                // After --sair the tray exits 0 and removes its pid file.
                Assert.True(bandeja.WaitForExit(5000), "fim");
                Assert.Equal(0, bandeja.ExitCode);
                Assert.False(File.Exists(pid));
            }
            // --sair with no tray running still exits 0.
            using (var semBandeja = Apoio.Programa(PastaExe, "--sair"))
            {
                Assert.True(semBandeja.WaitForExit(20000));
                Assert.Equal(0, semBandeja.ExitCode);
            }
        }

        [Fact]
        public void ExitDoScriptViraOCodigoEScriptAusenteEhFalhaDoHost()
        {
            string pasta = Apoio.PastaTemporaria();
            // Only these files are copied, so the test script in this folder is the one that runs.
            foreach (string f in new[] { "SellaTro.exe", "SellaTro.exe.config", "System.Management.Automation.dll" })
                File.Copy(Path.Combine(PastaExe, f), Path.Combine(pasta, f));
            string estado = Apoio.NovoEstado();
            // The script's exit code becomes the process exit code.
            File.WriteAllText(Path.Combine(pasta, "bandeja-rede.ps1"), "param([switch]$Sair)\nexit 7\n");
            using (var p = Apoio.Programa(pasta, ""))
            {
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(7, p.ExitCode);
            }
            File.Delete(Path.Combine(pasta, "bandeja-rede.ps1"));
            using (var p = Apoio.Programa(pasta, ""))
            {
                string log = Path.Combine(estado, "eventos.jsonl");
                // With the script missing, the host logs a FALHA from "bandeja" and keeps running,
                // hence the Kill.
                Assert.True(Apoio.Esperar(() => File.Exists(log) && File.ReadAllText(log).Contains("Arquivo ausente")));
                Assert.Contains("\"nivel\":\"FALHA\",\"origem\":\"bandeja\",\"acao\":\"\",\"texto\":\"SellaTro.exe: ", File.ReadAllText(log));
                p.Kill();
            }
            Assert.Equal(1, Bandeja.CodigoDeSaida(null, true));
            Assert.Equal(0, Bandeja.CodigoDeSaida("x", false));
        }

        [Fact]
        public void PreferenciasSobrevivemAoReinicio()
        {
            Apoio.NovoEstado();
            // Disposing the first instance persists the preferences, and the second instance reads
            // them back.
            using (var b = new BandejaRede())
            {
                b.Painel.IpsVisiveis = true;
                b.Painel.Transparencia = 25;
                b.Painel.Fixado = true;
                b.Painel.Recolhido = true;
                b.Painel.Abas.Selecionada = FiltroEventos.Falhas;
                b.Painel.Agrupar.Marcada = false;
            }
            using (var b = new BandejaRede())
            {
                Assert.Equal(25, b.Painel.Transparencia);
                Assert.True(b.Painel.Fixado);
                Assert.True(b.Painel.Recolhido);
                Assert.Equal(FiltroEventos.Falhas, b.Painel.Abas.Selecionada);
                Assert.False(b.Painel.Agrupar.Marcada);
                Assert.True(b.Painel.IpsVisiveis);
            }
        }

        [Fact]
        public void ListaMostraOLogEAAbaFalhasSoAsFalhas()
        {
            string estado = Apoio.NovoEstado();
            Directory.CreateDirectory(estado);
            File.WriteAllText(Path.Combine(estado, "eventos.jsonl"),
                Comum.LinhaEvento(DateTime.Now, "INFO", "bandeja", "um") + "\n" +
                Comum.LinhaEvento(DateTime.Now, "FALHA", "monitor", "dois") + "\n{cortada\n");
            using (var b = new BandejaRede())
            {
                b.Registrar("FALHA", "teste", "três");
                Assert.Equal(3, b.Painel.Lista.TotalVisivel);
                // The counter shows 2 failures: one from the log and one just registered.
                Assert.Equal(2, b.Painel.BotaoEventos.Contador);
                b.Painel.Abas.Selecionada = FiltroEventos.Falhas;
                Assert.Equal(2, b.Painel.Lista.TotalVisivel);
            }
            // Registrar also appends the event to the log file.
            Assert.Contains("três", File.ReadAllText(Path.Combine(estado, "eventos.jsonl")));
        }
    }
}
