"""Stub SMTP server: a stand-in, on this machine, for the mail servers that MailConnector sends through.

It accepts every message and writes it, as received, to OUTDIR/<n>.eml, headed by the envelope's
X-Envelope-From and X-Envelope-To lines. It prints "ready" once it listens on 127.0.0.1:PORT.

    /usr/bin/python3 stubs/smtp_server.py PORT OUTDIR
"""
import os
import sys
import threading
import time

from aiosmtpd.controller import Controller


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


def main(port, folder):
    controller = Controller(Store(folder), hostname="127.0.0.1", port=int(port))
    controller.start()
    print("ready", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main(*sys.argv[1:3])
