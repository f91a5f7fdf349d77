"""Stand-in for the eTools network-analysis API, for runs on this machine (Python standard library only).

It serves the endpoint that appsettings.json names (eToolsAPI + eToolsEndpoint). For the product in the
query it runs each check that etools_checks.json lists for that product code: an HTTP GET with a timeout,
timed, answered as one eToolsReportModel a check. A product with no checks gets 404.
Usage: python3 stubs/etools_api.py [port]   (default: the port of eToolsAPI in appsettings.json)
"""
import json
import os
import sys
import time
import urllib.error
import urllib.parse
import urllib.request
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "..", "src", "CollectDiagnostic", "appsettings.json")) as f:
    SETTINGS = json.load(f)
API = urllib.parse.urlsplit(SETTINGS["eToolsAPI"])
ENDPOINT = API.path + SETTINGS["eToolsEndpoint"]
TIMEOUT = 10


def utc_text(stamp):
    return datetime.fromtimestamp(stamp, timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


def run_check(check):
    start = time.time()
    try:
        with urllib.request.urlopen(check["URL"], timeout=TIMEOUT) as response:
            response.read()
            status, message = "Success", f"{response.status} {response.reason}"
    except urllib.error.HTTPError as error:
        status, message = "Fail", f"{error.code} {error.reason}"
    except Exception as error:  # unreachable, timed out, refused
        status, message = "Fail", str(getattr(error, "reason", error))
    end = time.time()
    return {
        "Description": check["Description"],
        "Status": status,
        "StartTime": utc_text(start),
        "EndTime": utc_text(end),
        "Duration": f"{end - start:.3f} sec",
        "URL": check["URL"],
        "ResponseMessage": message,
        "GenericMessage": f"{check['Description']} is {'reachable' if status == 'Success' else 'not reachable'}",
    }


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        product = urllib.parse.parse_qs(url.query).get("product", [""])[0]
        with open(os.path.join(HERE, "etools_checks.json")) as f:
            checks = json.load(f).get(product)
        if url.path != ENDPOINT or not checks:
            self.answer(404, {"message": f"No checks for product '{product}'"})
        else:
            self.answer(200, [run_check(check) for check in checks])

    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else API.port
    print(f"eTools API stand-in on http://{API.hostname}:{port}{ENDPOINT}", flush=True)
    ThreadingHTTPServer((API.hostname, port), Handler).serve_forever()
