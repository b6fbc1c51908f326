#!/usr/bin/env python3
"""Stand-in for a game's server, which cannot be had here. Plain TCP echo; TLS that first tells the
client which SNI it asked for ("sni=<name>\\n"), then echoes; and the front gate, which reads the
56-byte preamble (52-byte front pass, offset byte, three zero bytes), closes on the probe offset 0xff
or a malformed pass, answers "gate offset=<n>\\n" for the offsets 0..4, then echoes.
"""
import argparse
import socket
import ssl
import threading

PREAMBLE = 56


def is_front_pass(raw):
    return len(raw) == 52 and raw[:4] == b"NKG1" and raw[4] >= 1 and raw[6] == 0 and raw[7] == 0


def read_exactly(stream, count):
    data = b""
    while len(data) < count:
        chunk = stream.recv(count - len(data))
        if not chunk:
            break
        data += chunk
    return data


def echo(stream):
    while True:
        chunk = stream.recv(16384)
        if not chunk:
            return
        stream.sendall(chunk)


def plain(conn):
    echo(conn)


def tls(conn, context):
    stream = context.wrap_socket(conn, server_side=True)
    stream.sendall(b"sni=%s\n" % (getattr(stream, "sni", None) or "").encode())
    echo(stream)


def gate(conn, context):
    stream = context.wrap_socket(conn, server_side=True)
    preamble = read_exactly(stream, PREAMBLE)
    offset = preamble[52] if len(preamble) == PREAMBLE else None
    if offset is None or offset > 4 or preamble[53:] != b"\0\0\0" or not is_front_pass(preamble[:52]):
        return
    stream.sendall(b"gate offset=%d\n" % offset)
    echo(stream)


def serve(listener, handler, *extra):
    while True:
        conn, _ = listener.accept()

        def run(conn=conn):
            try:
                handler(conn, *extra)
            except (OSError, ssl.SSLError):
                pass
            finally:
                conn.close()
        threading.Thread(target=run, daemon=True).start()


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--host", default="10.77.0.2")
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    options = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert, options.key)
    # A server-side socket does not keep the name the client asked for, so it is kept here.
    context.sni_callback = lambda stream, name, _: setattr(stream, "sni", name)
    listeners = []
    for port in (7000, 7443, 9443):
        listeners.append(socket.create_server((options.host, port)))
    threading.Thread(target=serve, args=(listeners[1], tls, context), daemon=True).start()
    threading.Thread(target=serve, args=(listeners[2], gate, context), daemon=True).start()
    serve(listeners[0], plain)


if __name__ == "__main__":
    main()
