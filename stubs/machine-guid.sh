#!/usr/bin/env bash
# SUBSTITUTO (stub): o Windows sempre tem HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid; a emulação
# do registro do Mono não tem. Este script grava um, derivado do /etc/machine-id desta máquina, no
# registro do Mono (/etc/mono/registry), para a ativação de licença identificar o PC. Rode como root.
set -euo pipefail
id=$(tr -d '\n' < /etc/machine-id 2>/dev/null || cat /proc/sys/kernel/random/uuid | tr -d '-')
guid="${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
pasta=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
mkdir -p "$pasta"
printf '<values>\n<value name="MachineGuid" type="string">%s</value>\n</values>\n' "$guid" > "$pasta/values.xml"
echo "MachineGuid $guid"
