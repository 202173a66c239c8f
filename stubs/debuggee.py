#!/usr/bin/env python3
"""Stand-in for the program being debugged (outside code): connects to CRDebug, declares one
variable of each type, streams frames of changing values and quits, printing the replies.
Usage: debuggee.py [host] [port] [frames]   (default 127.0.0.1 2000 10)"""
import socket, struct, sys

STRING, FLOAT, FLOATVECTOR = 1, 2, 3

def text(s):
    # a BinaryReader string: 7-bit encoded length, then the bytes
    data, n, prefix = s.encode('ascii'), len(s), b''
    while n >= 0x80:
        prefix += bytes([n & 0x7f | 0x80])
        n >>= 7
    return prefix + bytes([n]) + data

def send(sock, token, payload=b''):
    sock.sendall(token + bytes([len(payload)]) + payload)

def reply(sock, size):
    data = b''
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            break
        data += chunk
    return data

host = sys.argv[1] if len(sys.argv) > 1 else '127.0.0.1'
port = int(sys.argv[2]) if len(sys.argv) > 2 else 2000
frames = int(sys.argv[3]) if len(sys.argv) > 3 else 10

sock = socket.create_connection((host, port))
send(sock, b'CONN')
print('CONN ->', reply(sock, 6))
for name, kind in (('label', STRING), ('speed', FLOAT), ('pos', FLOATVECTOR)):
    send(sock, b'DECL', struct.pack('<i', kind) + text(name))
for f in range(frames):
    send(sock, b'BEGF')
    send(sock, b'SETV', struct.pack('<i', STRING) + text('label') + text('frame %d' % f))
    send(sock, b'SETV', struct.pack('<i', FLOAT) + text('speed') + struct.pack('<f', f * 0.5))
    send(sock, b'SETV', struct.pack('<i', FLOATVECTOR) + text('pos') + struct.pack('<i3f', 3, f, f * 2, -f))
    send(sock, b'ENDF')
send(sock, b'QUIT')
print('QUIT ->', reply(sock, 5))
sock.close()
