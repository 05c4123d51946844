"""Stub SMTP server: a stand-in, on this machine, for the mail servers that MailConnector sends through.

It accepts every message and writes it, as received, to OUTDIR/<n>.eml, headed by the envelope's
X-Envelope-From and X-Envelope-To lines. It prints "ready" once it listens on 127.0.0.1:PORT.
Given a PASSWORD, a CERT and its KEY, it stands in for the backup server: it offers STARTTLS,
demands it before AUTH, demands AUTH before mail, and takes AUTH LOGIN/PLAIN only with PASSWORD
(535 otherwise).

    /usr/bin/python3 stubs/smtp_server.py PORT OUTDIR [PASSWORD CERT KEY]
"""
import os
import ssl
import sys
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult


class Store:
    def __init__(self, folder):
        self.folder = folder
        os.makedirs(folder, exist_ok=True)

    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(self.folder, f"{time.time_ns()}.eml")
        head = f"X-Envelope-From: {envelope.mail_from}\r\nX-Envelope-To: {', '.join(envelope.rcpt_tos)}\r\n"
        with open(name, "wb") as f:
            f.write(head.encode() + envelope.original_content)
        return "250 Message accepted"


def main(port, folder, password=None, cert=None, key=None):
    options = {}
    if password is not None:
        context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
        context.load_cert_chain(cert, key)
        # Mono's client finds no signature algorithm that the default security level allows.
        context.set_ciphers("DEFAULT:@SECLEVEL=0")

        def authenticate(server, session, envelope, mechanism, login):
            # handled=False lets aiosmtpd answer 535 to a refused login.
            return AuthResult(success=login.password == password.encode(), handled=False)

        options = dict(tls_context=context, require_starttls=True, auth_required=True, authenticator=authenticate)
    controller = Controller(Store(folder), hostname="127.0.0.1", port=int(port), **options)
    controller.start()
    print("ready", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main(*sys.argv[1:6])
