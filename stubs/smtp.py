#!/usr/bin/python3
"""Stand-in for Gmail's SMTP submission service (smtp.gmail.com:587), for the setup's "Şifremi unuttum" here.

Built on Debian's python3-aiosmtpd: STARTTLS with a certificate of its own, made when it starts for the
name "localhost" and put in Mono's user trust store (~/.config/.mono/new-certs/Trust) for the run; AUTH
for the accounts given at start (a wrong one is refused with 535); each message accepted is written to
<root>/<time>.eml.

    /usr/bin/python3 stubs/smtp.py --root /tmp/posta --account gonderen@gmail.example:uygulama [--port 587]

Point KurulumAyar's SmtpSunucu at "localhost" and SmtpPort at the port. With --port 0 a free port is
taken. The first line printed is "PORT <n>" once it listens.
"""
import argparse
import atexit
import os
import signal
import socket
import ssl
import subprocess
import sys
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class Posta:
    def __init__(self, root):
        self.root = root

    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(self.root, '%d.eml' % time.time_ns())
        with open(name, 'wb') as f:
            f.write(envelope.original_content)
        return '250 2.0.0 OK'


def make_certificate(folder):
    """A self-signed certificate for localhost; returns (cert, key, path trusted by Mono)."""
    cert, key = os.path.join(folder, 'smtp.crt'), os.path.join(folder, 'smtp.key')
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:prime256v1', '-nodes', '-days', '2',
                    '-subj', '/CN=localhost/O=ZalleBex SMTP stand-in',
                    '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1',
                    '-keyout', key, '-out', cert], check=True, capture_output=True)
    digest = subprocess.run(['openssl', 'x509', '-in', cert, '-noout', '-subject_hash'],
                            check=True, capture_output=True, text=True).stdout.strip()
    store = os.path.join(os.path.expanduser('~'), '.config', '.mono', 'new-certs', 'Trust')
    os.makedirs(store, exist_ok=True)
    trusted = os.path.join(store, digest + '.0')
    with open(cert) as src, open(trusted, 'w') as dst:
        dst.write(src.read())
    return cert, key, trusted


def free_port():
    with socket.socket() as s:
        s.bind(('127.0.0.1', 0))
        return s.getsockname()[1]


def main():
    ap = argparse.ArgumentParser(description='Gmail SMTP submission stand-in')
    ap.add_argument('--root', required=True)
    ap.add_argument('--account', action='append', default=[], help='address:password')
    ap.add_argument('--port', type=int, default=587)
    args = ap.parse_args()
    root = os.path.abspath(args.root)
    os.makedirs(root, exist_ok=True)
    accounts = dict(a.split(':', 1) for a in args.account)

    cert, key, trusted = make_certificate(root)
    atexit.register(lambda: os.path.exists(trusted) and os.remove(trusted))
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(cert, key)
    context.set_ciphers('DEFAULT:@SECLEVEL=0')

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = (isinstance(auth_data, LoginPassword)
              and accounts.get(auth_data.login.decode()) == auth_data.password.decode())
        return AuthResult(success=ok, handled=False)

    port = args.port or free_port()
    controller = Controller(Posta(root), hostname='127.0.0.1', port=port, tls_context=context,
                            require_starttls=True, authenticator=authenticator,
                            auth_required=True, auth_require_tls=True)
    controller.start()
    print('PORT %d' % port, flush=True)
    try:
        threading.Event().wait()
    finally:
        controller.stop()


if __name__ == '__main__':
    sys.exit(main())
