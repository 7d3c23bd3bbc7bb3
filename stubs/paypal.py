"""Stand-in for PayPal's notification and verification service, for runs on this machine; not PayPal's code.

POST /simulate?notify_url=URL with a notification's form fields: posts those fields to URL, as PayPal's
notification simulator does, remembers them, and answers with the status code that URL gave.
POST /cgi-bin/webscr: answers VERIFIED when the fields, less cmd=_notify-validate, equal a notification
sent through /simulate, and INVALID for anything else."""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.error import HTTPError
from urllib.parse import parse_qsl, urlencode, urlsplit
from urllib.request import urlopen

sent = []


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        fields = parse_qsl(body, keep_blank_values=True)
        if url.path == "/simulate":
            sent.append(fields)
            try:
                answer = str(urlopen(dict(parse_qsl(url.query))["notify_url"], urlencode(fields).encode()).status)
            except HTTPError as error:
                answer = str(error.code)
        elif url.path == "/cgi-bin/webscr":
            answer = "VERIFIED" if [f for f in fields if f != ("cmd", "_notify-validate")] in sent else "INVALID"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.end_headers()
        self.wfile.write(answer.encode())


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
