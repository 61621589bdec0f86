#!/usr/bin/env python3
"""Plain stand-in for the IP camera, used for trying and testing the PaymentService.

Every GET (any path, no auth) answers the current JPEG; files take turns every --interval s.
"""
import argparse, os, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=5081)
    p.add_argument("--interval", type=float, default=5)
    p.add_argument("files", nargs="*", metavar="FILE",
                   default=[os.path.join(HERE, "empty.jpg"), os.path.join(HERE, "car.jpg")])
    args = p.parse_args()
    frames = [open(f, "rb").read() for f in args.files]
    start = time.monotonic()

    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *a):
            pass

        def do_GET(self):
            data = frames[int((time.monotonic() - start) / args.interval) % len(frames)]
            self.send_response(200)
            self.send_header("Content-Type", "image/jpeg")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("camera stand-in on http://127.0.0.1:%d, %d frame(s) every %gs" % (args.port, len(frames), args.interval), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
