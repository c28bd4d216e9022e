#!/usr/bin/env python3
"""Stand-in for QuanoFen's map server, for running the program here: serves stubs/mapdata on
127.0.0.1:80 at the paths its links use (the start command maps mapmanager.example and
checkip.dyndns.org to 127.0.0.1). A .zip whose folder of the same name (less .zip) is served is
zipped from that folder on request; inside it, a folder named *.iwd or *.zip becomes an archive.
checkip.dyndns.org gets the page GetPublicIP reads, with the caller's address.
--update VERSION [--mandatory] adds a newer ProgramVersions entry, so the self-update can be tried;
--rate BYTES (a second) slows the map zips down, so downloads can be cancelled or run side by side."""
import argparse, functools, http.server, io, os, time, zipfile

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "mapdata")


def add_folder(archive, folder, prefix=""):
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        if os.path.isdir(path) and os.path.splitext(name)[1] in (".iwd", ".zip"):
            archive.writestr(prefix + name, zip_folder(path))
        elif os.path.isdir(path):
            add_folder(archive, path, prefix + name + "/")
        else:
            archive.write(path, prefix + name)


def zip_folder(folder):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        add_folder(archive, folder)
    return data.getvalue()


class Handler(http.server.SimpleHTTPRequestHandler):
    update = None
    mandatory = False
    rate = None

    def send_bytes(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        step = self.rate if self.rate and kind == "application/zip" else len(body)
        for start in range(0, len(body), max(step, 1)):
            self.wfile.write(body[start:start + step])
            if step < len(body):
                time.sleep(1)

    def do_GET(self):
        path = self.translate_path(self.path)
        if self.headers.get("Host", "").startswith("checkip."):
            page = "<html><head><title>Current IP Check</title></head><body>Current IP Address: %s</body></html>"
            self.send_bytes((page % self.client_address[0]).encode(), "text/html")
        elif path.endswith(".zip") and os.path.isdir(path[:-4]):
            self.send_bytes(zip_folder(path[:-4]), "application/zip")
        elif self.update and path.endswith("UMM.xml"):
            with open(path, encoding="utf-8") as f:
                xml = f.read()
            entry = ('<Version Number="%s" Mandatory="%d" Description="A newer version of the manager." '
                     'DownloadLink="http://mapmanager.example/downloads/manager/update.exe" />\n  </ProgramVersions>')
            self.send_bytes(xml.replace("</ProgramVersions>", entry % (self.update, self.mandatory), 1).encode(), "text/xml")
        else:
            super().do_GET()


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=80)
    parser.add_argument("--update", help="serve a newer program version, such as 1.5")
    parser.add_argument("--mandatory", action="store_true", help="make that version mandatory")
    parser.add_argument("--rate", type=int, help="send map zips at this many bytes a second")
    args = parser.parse_args()
    Handler.update, Handler.mandatory, Handler.rate = args.update, args.mandatory, args.rate
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), functools.partial(Handler, directory=ROOT))
    server.serve_forever()
