"""Stand-in for Altelor's print queue endpoint, which can't be had here.

python3 stubs/print_queue_server.py JOBS_DIR [--port 5088] [--username U] [--password P]
Queues one job per file JOBS_DIR/<printer name>/<file>, numbered from 1 in sorted order, and serves
GET /internal/print-jobs[?printerName=...] and PUT /internal/print-jobs/{id} on 127.0.0.1 with Basic auth.
"""
import argparse
import base64
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

parser = argparse.ArgumentParser()
parser.add_argument("jobs_dir")
parser.add_argument("--port", type=int, default=5088)
parser.add_argument("--username", default="printhelper")
parser.add_argument("--password", default="printhelper")
args = parser.parse_args()

paths = sorted(os.path.join(printer, name) for printer in os.listdir(args.jobs_dir)
               for name in os.listdir(os.path.join(args.jobs_dir, printer)))
jobs = {id: {"printer": os.path.dirname(path), "path": os.path.join(args.jobs_dir, path), "status": None}
        for id, path in enumerate(paths, 1)}
credentials = "Basic " + base64.b64encode(f"{args.username}:{args.password}".encode()).decode()


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=b""):
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def authorized(self):
        if self.headers.get("Authorization") == credentials:
            return True
        self.reply(401)
        return False

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/internal/print-jobs":
            return self.reply(404)
        if self.authorized():
            printers = parse_qs(url.query).get("printerName")
            queued = []
            for id, job in jobs.items():
                if job["status"] is None and (not printers or job["printer"] in printers):
                    with open(job["path"], "rb") as f:
                        queued.append({"Item1": id, "Item2": base64.b64encode(f.read()).decode(), "Item3": job["printer"]})
            self.reply(200, json.dumps(queued).encode())

    def do_PUT(self):
        prefix, _, id = self.path.rpartition("/")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if prefix != "/internal/print-jobs" or not id.isdigit() or int(id) not in jobs:
            return self.reply(404)
        if self.authorized():
            job = jobs[int(id)]
            job["status"] = json.loads(body)
            print(f"job {id} on {job['printer']}: status {job['status']}", flush=True)
            self.reply(204)

    def log_message(self, format, *values):
        print(format % values, flush=True)


server = HTTPServer(("127.0.0.1", args.port), Handler)
print(f"Serving {len(jobs)} jobs on http://127.0.0.1:{args.port}/", flush=True)
server.serve_forever()
