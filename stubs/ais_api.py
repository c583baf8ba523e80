"""Stand-in for the public AIS positions API of Fintraffic Digitraffic (GET /api/ais/v1/locations), over HTTPS on 127.0.0.1.
Start: python3 stubs/ais_api.py POSITIONS.json [PORT] [CERT_FOLDER]
POSITIONS.json holds the positions it serves, in Digitraffic's form: a GeoJSON FeatureCollection whose features carry mmsi,
geometry.coordinates [longitude, latitude] and properties.timestampExternal (ms since 1970, UTC). The file is read at each
request and served gzip-compressed when the request accepts it.
Prints "ais_api ready https://127.0.0.1:PORT/api/ais/v1/locations CERT" once listening (the engine trusts CERT through SSL_CERT_FILE)."""
import gzip, http.server, os, sys, tempfile
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import tlscert

PATH = "/api/ais/v1/locations"


def main(positions, port="0", certs=os.path.join(tempfile.gettempdir(), "rc360-stubs")):
    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path.split("?")[0] != PATH:
                return self.send_error(404)
            with open(positions, "rb") as f:
                raw = f.read()
            packed = "gzip" in self.headers.get("Accept-Encoding", "")
            raw = gzip.compress(raw) if packed else raw
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            if packed:
                self.send_header("Content-Encoding", "gzip")
            self.send_header("Content-Length", str(len(raw)))
            self.end_headers()
            self.wfile.write(raw)

        def log_message(self, *a):
            pass

    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
    ctx, cert = tlscert.make(certs)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print("ais_api ready https://127.0.0.1:%d%s %s" % (server.server_port, PATH, cert), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(*sys.argv[1:])
