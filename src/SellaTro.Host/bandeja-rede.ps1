# Script da bandeja: toda a bandeja esta em C# (SellaTro.Host.BandejaRede); aqui so se
# repassa o -Sair e se devolve o exit code ao host.
param([switch]$Sair)
exit [SellaTro.Host.BandejaRede]::Executar($Sair.IsPresent)
