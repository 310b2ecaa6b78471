#!/usr/bin/env python3
"""Stand-in for a Synology NAS's File Station web API (/webapi/entry.cgi), for running ZalleBex here.

Only what NasIstemci calls: SYNO.API.Auth login/logout, SYNO.FileStation.CreateFolder, List, Delete and
Upload (multipart). Files live in a folder on disk: the share "/home" is the logged-in user's own
folder <root>/homes/<user>, any other share "/x" is <root>/x.

    python3 stubs/nas.py --root /tmp/nas --account user:password [--account ...] [--port 5000]

With --port 0 a free port is taken. The first line printed is "PORT <n>" once it listens.
"""
import argparse
import json
import os
import secrets
import shutil
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ERR_NO_SUCH_FILE = 408
ERR_FILE_EXISTS = 414
ERR_BAD_LOGIN = 400
ERR_NO_SESSION = 119

accounts = {}
sessions = {}
lock = threading.Lock()
root = '.'


def local_path(user, path):
    """Maps a NAS path such as /home/Yedekler/x to a folder on disk, or None when it leaves the root."""
    parts = [p for p in path.split('/') if p]
    if not parts or any(p in ('.', '..') for p in parts):
        return None
    if parts[0] == 'home':
        parts = ['homes', user] + parts[1:]
    return os.path.join(root, *parts)


def parse_multipart(body, content_type):
    boundary = content_type.split('boundary=', 1)[1].strip().strip('"').encode()
    fields, files = {}, {}
    for part in body.split(b'--' + boundary)[1:]:
        if part.startswith(b'--'):
            break
        head, _, data = part[2:].partition(b'\r\n\r\n')
        data = data[:-2] if data.endswith(b'\r\n') else data
        disposition = head.decode('utf-8', 'replace')
        name = disposition.split('name="', 1)[1].split('"', 1)[0]
        if 'filename="' in disposition:
            files[name] = (disposition.split('filename="', 1)[1].split('"', 1)[0], data)
        else:
            fields[name] = data.decode('utf-8')
    return fields, files


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def answer(self, result):
        body = json.dumps(result).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        length = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(length)
        ctype = self.headers.get('Content-Type', '')
        if ctype.startswith('multipart/form-data'):
            params, files = parse_multipart(body, ctype)
        else:
            params = {k: v[0] for k, v in urllib.parse.parse_qs(body.decode('utf-8'), keep_blank_values=True).items()}
            files = {}
        self.handle_call(params, files)

    def handle_call(self, params, files=None):
        url = urllib.parse.urlparse(self.path)
        if url.path != '/webapi/entry.cgi':
            self.send_error(404)
            return
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        p = dict(query, **params)
        api, method = p.get('api', ''), p.get('method', '')
        if api == 'SYNO.API.Auth':
            self.answer(self.auth(method, p))
            return
        with lock:
            user = sessions.get(p.get('_sid', ''))
        if user is None:
            self.answer({'success': False, 'error': {'code': ERR_NO_SESSION}})
            return
        handler = {
            'SYNO.FileStation.CreateFolder': self.create_folder,
            'SYNO.FileStation.List': self.list_folder,
            'SYNO.FileStation.Delete': self.delete,
            'SYNO.FileStation.Upload': self.upload,
        }.get(api)
        if handler is None:
            self.answer({'success': False, 'error': {'code': 102}})
            return
        try:
            self.answer(handler(user, p, files or {}))
        except (KeyError, ValueError):
            self.answer({'success': False, 'error': {'code': 101}})

    def auth(self, method, p):
        if method == 'login':
            account = p.get('account', '')
            if account not in accounts or accounts[account] != p.get('passwd', ''):
                return {'success': False, 'error': {'code': ERR_BAD_LOGIN}}
            os.makedirs(os.path.join(root, 'homes', account), exist_ok=True)
            sid = secrets.token_hex(16)
            with lock:
                sessions[sid] = account
            return {'success': True, 'data': {'sid': sid}}
        if method == 'logout':
            with lock:
                sessions.pop(p.get('_sid', ''), None)
            return {'success': True}
        return {'success': False, 'error': {'code': 103}}

    def create_folder(self, user, p, files):
        parents = json.loads(p['folder_path'])
        names = json.loads(p['name'])
        force = p.get('force_parent', 'false') == 'true'
        made = []
        for parent, name in zip(parents, names):
            base = local_path(user, parent)
            if base is None or (not force and not os.path.isdir(base)):
                return {'success': False, 'error': {'code': ERR_NO_SUCH_FILE}}
            target = local_path(user, parent.rstrip('/') + '/' + name)
            os.makedirs(target, exist_ok=True)
            made.append({'isdir': True, 'name': name, 'path': parent.rstrip('/') + '/' + name})
        return {'success': True, 'data': {'folders': made}}

    def list_folder(self, user, p, files):
        folder = p['folder_path']
        target = local_path(user, folder)
        if target is None or not os.path.isdir(target):
            return {'success': False, 'error': {'code': ERR_NO_SUCH_FILE}}
        names = sorted(os.listdir(target))
        limit = int(p.get('limit', '0') or 0)
        shown = names[:limit] if limit > 0 else names
        entries = [{'name': n, 'isdir': os.path.isdir(os.path.join(target, n)), 'path': folder.rstrip('/') + '/' + n}
                   for n in shown]
        return {'success': True, 'data': {'files': entries, 'offset': 0, 'total': len(names)}}

    def delete(self, user, p, files):
        for path in json.loads(p['path']):
            target = local_path(user, path)
            if target is None or not os.path.exists(target):
                return {'success': False, 'error': {'code': ERR_NO_SUCH_FILE}}
            if os.path.isdir(target):
                shutil.rmtree(target)
            else:
                os.remove(target)
        return {'success': True, 'data': {'taskid': 'FileStation_' + secrets.token_hex(4)}}

    def upload(self, user, p, files):
        folder = local_path(user, p['path'])
        if folder is None or 'file' not in files:
            return {'success': False, 'error': {'code': 101}}
        if not os.path.isdir(folder):
            if p.get('create_parents', 'false') != 'true':
                return {'success': False, 'error': {'code': ERR_NO_SUCH_FILE}}
            os.makedirs(folder)
        name, data = files['file']
        target = os.path.join(folder, os.path.basename(name))
        if os.path.exists(target) and p.get('overwrite', 'false') != 'true':
            return {'success': False, 'error': {'code': ERR_FILE_EXISTS}}
        with open(target, 'wb') as f:
            f.write(data)
        return {'success': True, 'data': {}}


def main():
    global root
    ap = argparse.ArgumentParser(description='Synology File Station stand-in')
    ap.add_argument('--root', required=True)
    ap.add_argument('--account', action='append', default=[], help='user:password')
    ap.add_argument('--port', type=int, default=5000)
    args = ap.parse_args()
    root = os.path.abspath(args.root)
    os.makedirs(root, exist_ok=True)
    for a in args.account:
        user, _, password = a.partition(':')
        accounts[user] = password
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('PORT %d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    sys.exit(main())
