#!/usr/bin/env python3
"""Stand-in for the two hosts that can't be had here, in one process so they share their tokens.

- The identity provider (a sign-in service), HTTPS: GET /authorize redirects to the redirect_uri
  with random tokens in the fragment; POST /delegation trades a refresh token it issued for a new
  id token.
- The remote-access link service (a server that brokers the radios), TLS lines: it answers a
  register with a known id token by the application info and one radio list line per radio of the
  radio file (an unknown token closes the link), and a connect for a listed serial by a connect-ready notice with a new handle.

Usage: services.py PROVIDER_ADDR LINK_ADDR LINK_PORT CERT_DIR RADIO_FILE
CERT_DIR holds provider.pem/.key and link.pem/.key.
"""
import json
import os
import secrets
import socketserver
import ssl
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

provider_addr, link_addr, link_port, cert_dir, radio_file = sys.argv[1:6]
with open(radio_file) as f:
    radios = [line.split() for line in f if line.strip()]
id_tokens = set()
refresh_tokens = set()


def context(name):
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(cert_dir, name + ".pem"), os.path.join(cert_dir, name + ".key"))
    return ctx


def new_id_token():
    token = secrets.token_urlsafe(24)
    id_tokens.add(token)
    return token


class Provider(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self, code, body=b"", headers=()):
        self.send_response(code)
        for key, value in headers:
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        needed = ("client_id", "state", "redirect_uri")
        if url.path != "/authorize" or query.get("response_type") != "token" or not all(query.get(k) for k in needed):
            return self.answer(400)
        refresh = secrets.token_urlsafe(24)
        refresh_tokens.add(refresh)
        fragment = urllib.parse.urlencode({
            "access_token": secrets.token_urlsafe(24), "id_token": new_id_token(),
            "refresh_token": refresh, "token_type": "Bearer", "state": query["state"]})
        self.answer(302, headers=[("Location", query["redirect_uri"] + "#" + fragment)])

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            body = {}
        if (self.path != "/delegation" or body.get("refresh_token") not in refresh_tokens
                or body.get("grant_type") != "urn:ietf:params:oauth:grant-type:jwt-bearer"):
            return self.answer(401)
        reply = json.dumps({"id_token": new_id_token()}).encode()
        self.answer(200, reply, [("Content-Type", "application/json")])


class Link(socketserver.BaseRequestHandler):
    def handle(self):
        try:
            self.serve(link_context.wrap_socket(self.request, server_side=True).makefile("rwb"))
        except OSError:
            pass  # a probe without a handshake, or a client that went away

    def serve(self, stream):
        for raw in stream:
            words = raw.decode().split()
            fields = dict(w.split("=", 1) for w in words if "=" in w)
            if words[:2] == ["application", "register"]:
                if fields.get("token") not in id_tokens:
                    return  # an unknown token is refused by closing the link
                lines = ["application info public_ip=" + self.client_address[0]]
                lines += ["radio list " + " ".join(radio) for radio in radios]
            elif words[:2] == ["application", "connect"] and any("serial=" + fields.get("serial", "") in r for r in radios):
                lines = ["radio connect_ready handle=0x%08X serial=%s" % (secrets.randbits(32), fields["serial"])]
            else:
                continue
            stream.write("".join(line + "\r\n" for line in lines).encode())
            stream.flush()


class LinkServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


link_context = context("link")
provider = ThreadingHTTPServer((provider_addr, 443), Provider)
provider.socket = context("provider").wrap_socket(provider.socket, server_side=True)
link = LinkServer((link_addr, int(link_port)), Link)
threading.Thread(target=provider.serve_forever, daemon=True).start()
link.serve_forever()
