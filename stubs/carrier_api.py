"""Stand-in for a carrier's official DCSA Track & Trace API (its /events collection), over HTTPS on 127.0.0.1.
Start: python3 stubs/carrier_api.py EVENTS.json HEADER KEY [PORT] [CERT_FOLDER]
EVENTS.json maps each reference (booking, transport document or equipment) to the list of DCSA events it holds.
HEADER is KeyId, Consumer-Key or Authorization (then "Bearer KEY" is expected). GET /events?<reference parameter>=REF
answers 401 without the configured header and key, 404 for a reference it does not hold, else that reference's events.
Prints "carrier_api ready https://127.0.0.1:PORT/events CERT" once listening (the engine trusts CERT through SSL_CERT_FILE)."""
import http.server, json, os, sys, tempfile, urllib.parse
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import tlscert

PARAMS = ("carrierBookingReference", "bookingReference", "transportDocumentReference", "transportDocumentID", "equipmentReference")


def main(events, header, key, port="0", certs=os.path.join(tempfile.gettempdir(), "rc360-stubs")):
    with open(events, encoding="utf-8") as f:
        held = json.load(f)
    expected = "Bearer " + key if header.lower() == "authorization" else key

    class Handler(http.server.BaseHTTPRequestHandler):
        def answer(self, code, body):
            raw = json.dumps(body).encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(raw)))
            self.end_headers()
            self.wfile.write(raw)

        def do_GET(self):
            url = urllib.parse.urlsplit(self.path)
            error = lambda code, text, message: self.answer(code, {"httpMethod": "GET", "requestUri": url.path, "statusCode": code, "statusCodeText": text,
                                                                   "errors": [{"message": message}]})
            if self.headers.get(header) != expected:
                return error(401, "Unauthorized", "Missing or invalid %s credentials." % header)
            refs = [v for k, v in urllib.parse.parse_qsl(url.query) if k in PARAMS and v in held]
            if url.path != "/events" or not refs:
                return error(404, "Not Found", "No shipment found for this reference.")
            self.answer(200, held[refs[0]])

        def log_message(self, *a):
            pass

    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
    ctx, cert = tlscert.make(certs)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print("carrier_api ready https://127.0.0.1:%d/events %s" % (server.server_port, cert), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(*sys.argv[1:])
