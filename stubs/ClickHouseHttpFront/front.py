# A plain front for ClickHouse's HTTP interface, standing in for a ClickHouse server new enough to
# read the X-ClickHouse-Format and X-ClickHouse-Database headers that the HTTP driver
# (HTTPClickHouseClient) sends. Debian's clickhouse-server 18.16 ignores both (it answers
# TabSeparated, in its default database), so this front hands each request on to that server with
# them as the URL settings 18.16 honours (default_format, database); the user and key headers,
# the body and the answer (status, headers, body) pass through unchanged. ClickHouse does the work.
# Usage: front.py LISTEN_PORT CLICKHOUSE_HTTP_URL   (listens on 127.0.0.1)
import http.client
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

target = urllib.parse.urlsplit(sys.argv[2])
SETTINGS = {"X-ClickHouse-Format": "default_format", "X-ClickHouse-Database": "database"}
PASSED = ("X-ClickHouse-User", "X-ClickHouse-Key", "Content-Type")


class Front(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def relay(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qsl(url.query, keep_blank_values=True)
        query += [(name, self.headers[header]) for header, name in SETTINGS.items() if self.headers[header]]
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        headers = {name: self.headers[name] for name in PASSED if self.headers[name]}
        server = http.client.HTTPConnection(target.hostname, target.port, timeout=60)
        try:
            server.request(self.command, (url.path or "/") + "?" + urllib.parse.urlencode(query), body, headers)
            answer = server.getresponse()
            data = answer.read()
            self.send_response(answer.status)
            for name, value in answer.getheaders():
                if name.lower().startswith("x-clickhouse") or name.lower() == "content-type":
                    self.send_header(name, value)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)
        finally:
            server.close()

    do_GET = do_POST = relay

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Front).serve_forever()
