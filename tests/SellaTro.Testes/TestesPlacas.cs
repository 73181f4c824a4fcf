using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SellaTro.Host;
using Xunit;

namespace SellaTro.Testes
{
    // Escolha das placas e a ficha de uma placa desta máquina.
    public class TestesPlacas
    {
        private static IEnumerable<Control> Todos(Control c)
        {
            foreach (Control f in c.Controls)
            {
                yield return f;
                // Recurses so controls nested inside panels are found too. Each parent comes
                // before its children.
                foreach (Control n in Todos(f)) yield return n;
            }
        }

        [Fact]
        public void EscolhaSalvaRepontaAmostradorEMonitorESobreviveAoReinicio()
        {
            // A Ethernet salva não existe mais: sem o Salvar, a escolha não volta no reinício.
            var outra = BandejaRede.Candidatas(false).First();
            using (var b = Apoio.BandejaCom("lo", "nao-existe"))
            {
                Assert.Null(b.PlacaEthernet);
                b.AbrirPlacas();
                var j = Application.OpenForms.OfType<JanelaPlacas>().Single();
                // The match includes a trailing space, so one adapter name can't match a longer
                // name with the same prefix.
                Todos(j).OfType<RadioButton>().Single(r => r.Text.StartsWith(outra.Name + " ")).Checked = true;
                Apoio.Clicar(j.BotaoSalvar);
                Assert.True(j.IsDisposed);
                Assert.Equal(outra.Name, b.Trafego.AliasEthernet);
                Assert.Equal(outra.Id, b.PlacaEthernet.Id);
            }
            // A plain BandejaRede reads only the saved state, so this shows the choice survived a
            // restart.
            using (var b = new BandejaRede())
                Assert.Equal(outra.Id, b.PlacaEthernet.Id);
        }

        [Fact]
        public void FichaDaPlacaMostraOEnderecoRealMascaradoAteOOlho()
        {
            Apoio.NovoEstado();
            using (var b = new BandejaRede())
            {
                var placa = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().First(n => BandejaRede.Ipv4(n).Length > 0);
                var janela = b.AbrirAdaptador(placa, false);
                var lista = Todos(janela).OfType<ListaAdaptador>().Single();
                // -40 is well under one 120-unit wheel notch, yet it must still scroll the list.
                Assert.True(Apoio.Rolar(lista, -40) > 0, "um giro curto de touchpad não rolou a ficha");
                var ip = lista.Ficha.Secoes.SelectMany(s => s.Linhas).First(l => l.Rotulo == "IPv4");
                Assert.Equal(BandejaRede.Ipv4(placa), ip.Valor);
                // Values start hidden, so the shown text must equal the masked form.
                Assert.Equal(ip.Mascarado, ip.Texto(lista.ValoresVisiveis));
                // Hidden IPv4 values end in ".x.x".
                Assert.EndsWith(".x.x", ip.Texto(false));
                Apoio.Clicar(b.Painel.BotaoOlho);
                Assert.True(lista.ValoresVisiveis);
                janela.Close();
            }
        }
    }
}
