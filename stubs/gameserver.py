#!/usr/bin/env python3
"""Stand-in for the game's servers: Login (6543), World (15712) and Zone (11022) on 127.0.0.1,
each echoing back what a connection sends."""
import socketserver, threading


class Echo(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            data = self.request.recv(65536)
            if not data:
                return
            self.request.sendall(data)


socketserver.ThreadingTCPServer.allow_reuse_address = True
servers = [socketserver.ThreadingTCPServer(("127.0.0.1", port), Echo) for port in (6543, 15712, 11022)]
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
print("game servers listening on 6543, 15712, 11022", flush=True)
servers[0].serve_forever()
