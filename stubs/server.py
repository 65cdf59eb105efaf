# Stand-in for the applet site and the update site: a static file server on 127.0.0.1.
# It also answers proxy-form requests (GET http://host/path), from the URL's path alone,
# so that http_proxy pointed at it serves the update site's fixed address.
# Usage: python3 stubs/server.py [PORT] [FOLDER]  (defaults: 8765, stubs/www)
import functools, http.server, os, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
