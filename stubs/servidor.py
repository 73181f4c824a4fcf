#!/usr/bin/env python3
"""SUBSTITUTO (stub): os dois servidores de fora que o Sellatro chama, num só processo em 127.0.0.1.

- Servidor de licenças: recusa tudo. POST /ativacoes -> 403 CHAVE_INVALIDA; POST
  /ativacoes/revalidacao e /ativacoes/liberacao -> 401 TOKEN_INVALIDO. O programa chega aqui com
  SELLATRO_LICENCA_URL=http://127.0.0.1:PORTA.

Uso: python3 stubs/servidor.py [PORTA]   (padrão 8780)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def erro(codigo, mensagem):
    return json.dumps({"erro": {"codigo": codigo, "mensagem": mensagem}}).encode()


class Servidor(BaseHTTPRequestHandler):
    def responder(self, status, corpo, tipo="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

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
