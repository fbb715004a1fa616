#!/usr/bin/env python3
# STAND-IN for GitHub's releases API and downloads, and for the node installer's
# address. `releases.py PORT` serves on 127.0.0.1:PORT:
#   /repos/ggml-org/llama.cpp/releases/latest   llama.cpp builds: zips holding stubs/llama-server.cs
#       built with mcs (llama-server.exe; for Linux in build/bin/ with a llama-server that runs it)
#   /repos/microsoft/WSL/releases/latest        the WSL update MSI
#   /dl/<asset>                                 each asset, built when asked for
#   /node-install.sh                            the node installer (stubs/node-install.sh)
import http.server, io, json, os, subprocess, sys, tempfile, zipfile
HERE = os.path.dirname(os.path.realpath(__file__))
BASE = 'http://127.0.0.1:%s' % sys.argv[1]
TAG = 'b9999'
LL = ['llama-%s-bin-%s-x64.zip' % (TAG, k) for k in ('ubuntu', 'ubuntu-vulkan', 'ubuntu-cuda-12.4', 'ubuntu-hip-radeon',
      'win-cpu', 'win-cuda-12.4', 'win-vulkan', 'win-hip-radeon')] + ['cudart-llama-bin-win-cuda-12.4-x64.zip']
MSI = ['wsl.2.9.9.0.x64.msi', 'wsl.2.9.9.0.arm64.msi']


def server():
    exe = os.path.join(tempfile.gettempdir(), 'stalls-llama-server-%d.exe' % os.getpid())
    if not os.path.exists(exe):
        subprocess.run(['mcs', '-r:System.Web.Extensions', '-out:' + exe, os.path.join(HERE, 'llama-server.cs')], check=True, stdout=subprocess.DEVNULL)
    return open(exe, 'rb').read()


def asset(n):
    if n in MSI:
        return b'\xd0\xcf\x11\xe0\xa1\xb1\x1a\xe1 WSL update package stand-in ' + n.encode()
    b = io.BytesIO()
    with zipfile.ZipFile(b, 'w') as z:
        if n.startswith('cudart'):
            z.writestr('cudart64_12.dll', 'CUDA runtime stand-in')
        elif '-win-' in n:
            z.writestr('llama-server.exe', server())
        else:
            z.writestr('build/bin/llama-server.exe', server())
            i = zipfile.ZipInfo('build/bin/llama-server')
            i.external_attr = 0o755 << 16
            z.writestr(i, '#!/bin/sh\nexec mono "$(dirname "$0")/llama-server.exe" "$@"\n')
    return b.getvalue()


class H(http.server.BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def do_GET(self):
        p = self.path
        rel = {'/repos/ggml-org/llama.cpp/releases/latest': LL, '/repos/microsoft/WSL/releases/latest': MSI}.get(p)
        if rel:
            body = json.dumps({'tag_name': TAG, 'html_url': BASE + '/releases/' + TAG, 'assets': [
                {'name': n, 'size': len(asset(n)), 'browser_download_url': BASE + '/dl/' + n} for n in rel]}).encode()
        elif p[4:] in LL + MSI:
            body = asset(p[4:])
        elif p == '/node-install.sh':
            body = open(os.path.join(HERE, 'node-install.sh'), 'rb').read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), H).serve_forever()
