#!/usr/bin/env python3
"""Stands in for the ZENLANIA release server: a static HTTPS server on 127.0.0.1 that serves a
release folder (latest.json and releases/<version>/, as stubs/publish-release.py writes it) with a
certificate from mkcert. It serves files only: no listings, no redirects, GET and HEAD.
Usage: release-server.py ROOT PORT CERT KEY
"""
import functools
import http.server
import ssl
import sys


class ReleaseHandler(http.server.SimpleHTTPRequestHandler):
    """Serves the files under ROOT; a folder answers 404 instead of a listing."""

    def list_directory(self, path):
        self.send_error(404, "Not found")
        return None


def main(root, port, cert, key):
    handler = functools.partial(ReleaseHandler, directory=root)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Servidor de releases em https://127.0.0.1:%s/ (pasta %s)" % (port, root), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(*sys.argv[1:5])
