#!/usr/bin/env python3
"""SUBSTITUTO (stub): os dois servidores de fora que o Sellatro chama, num só processo em 127.0.0.1.

- Servidor de download da base de localização: GET /free/dbip-city-lite-AAAA-MM.mmdb.gz serve,
  para qualquer mês, uma base City (MaxMind DB v2) gerada aqui de uma lista curta de redes (8.8.8.8
  entre elas, para a conferência do próprio download). O programa chega aqui com
  SELLATRO_BASE_GEO_URL=http://127.0.0.1:PORTA.
- Servidor de licenças: recusa tudo. POST /ativacoes -> 403 CHAVE_INVALIDA; POST
  /ativacoes/revalidacao e /ativacoes/liberacao -> 401 TOKEN_INVALIDO. O programa chega aqui com
  SELLATRO_LICENCA_URL=http://127.0.0.1:PORTA.

Uso: python3 stubs/servidor.py [PORTA]   (padrão 8780)
"""
import gzip
import ipaddress
import json
import re
import struct
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


# (rede, latitude, longitude, país, nome do país, cidade)
REDES = [
    ("8.8.8.0/24", 37.386, -122.084, "US", "Estados Unidos", "Mountain View"),
    ("1.1.1.0/24", -33.869, 151.209, "AU", "Austrália", "Sydney"),
    ("142.250.0.0/15", 37.422, -122.084, "US", "Estados Unidos", "Mountain View"),
    ("151.101.0.0/16", 37.775, -122.419, "US", "Estados Unidos", "San Francisco"),
    ("200.147.0.0/16", -23.548, -46.636, "BR", "Brasil", "São Paulo"),
    ("185.60.216.0/22", 53.349, -6.260, "IE", "Irlanda", "Dublin"),
]


def valor(v):
    """Um valor no formato de dados do MaxMind DB (mapa, texto, double, uint32)."""
    if isinstance(v, dict):
        corpo = b"".join(valor(k) + valor(x) for k, x in v.items())
        return bytes([(7 << 5) | len(v)]) + corpo
    if isinstance(v, str):
        b = v.encode()
        return bytes([(2 << 5) | len(b)]) + b
    if isinstance(v, float):
        return bytes([(3 << 5) | 8]) + struct.pack(">d", v)
    return bytes([(6 << 5) | 4]) + struct.pack(">I", v)


def base_mmdb():
    """Árvore IPv4 de registros de 24 bits, separador, dados e metadados."""
    nos, dados, posicoes = [[None, None]], b"", []
    for rede, lat, lon, pais, nome_pais, cidade in REDES:
        posicoes.append(len(dados))
        dados += valor({"city": {"names": {"en": cidade, "pt-BR": cidade}},
                        "country": {"iso_code": pais, "names": {"en": pais, "pt-BR": nome_pais}},
                        "location": {"latitude": lat, "longitude": lon}})
    for i, (rede, *_resto) in enumerate(REDES):
        r = ipaddress.ip_network(rede)
        bits = int(r.network_address)
        no = 0
        for b in range(r.prefixlen):
            lado = (bits >> (31 - b)) & 1
            if b == r.prefixlen - 1:
                nos[no][lado] = ("dado", i)
            else:
                if nos[no][lado] is None:
                    nos.append([None, None])
                    nos[no][lado] = len(nos) - 1
                no = nos[no][lado]
    total = len(nos)
    arvore = b""
    for no in nos:
        for r in no:
            v = total if r is None else total + 16 + posicoes[r[1]] if isinstance(r, tuple) else r
            arvore += v.to_bytes(3, "big")
    meta = valor({"node_count": total, "record_size": 24, "ip_version": 4, "build_epoch": int(time.time()),
                  "database_type": "DBIP-City-Lite"})
    return arvore + bytes(16) + dados + b"\xab\xcd\xefMaxMind.com" + meta


def erro(codigo, mensagem):
    return json.dumps({"erro": {"codigo": codigo, "mensagem": mensagem}}).encode()


class Servidor(BaseHTTPRequestHandler):
    def responder(self, status, corpo, tipo="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def do_GET(self):
        if re.fullmatch(r"/free/dbip-city-lite-\d{4}-\d{2}\.mmdb\.gz", self.path):
            self.responder(200, gzip.compress(base_mmdb()), "application/gzip")
        else:
            self.responder(404, b"", "text/plain")

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.rstrip("/").endswith("/ativacoes"):
            self.responder(403, erro("CHAVE_INVALIDA", "Chave não reconhecida pelo servidor de licenças."))
        elif self.path.rstrip("/").endswith(("/ativacoes/revalidacao", "/ativacoes/liberacao")):
            self.responder(401, erro("TOKEN_INVALIDO", "Ativação não reconhecida pelo servidor de licenças."))
        else:
            self.responder(404, erro("ROTA_DESCONHECIDA", "Rota desconhecida."))


if __name__ == "__main__":
    porta = int(sys.argv[1]) if len(sys.argv) > 1 else 8780
    print("servindo em http://127.0.0.1:%d" % porta, flush=True)
    ThreadingHTTPServer(("127.0.0.1", porta), Servidor).serve_forever()
