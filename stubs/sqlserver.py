#!/usr/bin/env python3
"""Stand-in for SQL Server, for tests and the example only: it speaks the part of TDS 7.4 that
src/DatabaseHelper.cs sends through Mono's SqlClient and hands every statement to SQLite. Each
database of the login is a SQLite file in --data, made on first use from stubs/<name>.sql; a
procedure call runs the Body of its row in that database's Procedures table."""
import argparse, os, socket, sqlite3, struct, threading

HERE = os.path.dirname(os.path.abspath(__file__))
COLLATION = b'\x09\x04\xd0\x00\x34'
create_lock = threading.Lock()


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0x10, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def error(number, message):
    body = struct.pack('<iBBH', number, 1, 16, len(message)) + message.encode('utf-16-le')
    return token(0xAA, body + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)) + done(0x02)


def read_exact(sock, n):
    data = b''
    while len(data) < n:
        part = sock.recv(n - len(data))
        if not part:
            raise EOFError
        data += part
    return data


def read_message(sock):
    data = b''
    while True:
        kind, status, length = struct.unpack('>BBH', read_exact(sock, 8)[:4])
        data += read_exact(sock, length - 8)
        if status & 1:
            return kind, data


def send(sock, data):
    for start in range(0, len(data), 4088):
        chunk = data[start:start + 4088]
        last = start + 4088 >= len(data)
        sock.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, 1, 0) + chunk)


def open_database(folder, name):
    path = os.path.join(folder, name + '.db')
    schema = os.path.join(HERE, name + '.sql')
    with create_lock:
        fresh = not os.path.exists(path)
        db = sqlite3.connect(path, isolation_level=None, check_same_thread=False)
        db.execute('PRAGMA foreign_keys = ON')
        if fresh and os.path.exists(schema):
            with open(schema) as f:
                db.executescript(f.read())
    return db


def read_rpc(data):
    """Returns the procedure name (sp_executesql for id 10) and its parameters in order."""
    pos = struct.unpack_from('<I', data)[0]
    length = struct.unpack_from('<H', data, pos)[0]
    pos += 2
    if length == 0xFFFF:
        name, pos = 'sp_executesql', pos + 2
    else:
        name, pos = data[pos:pos + 2 * length].decode('utf-16-le'), pos + 2 * length
    pos += 2
    params = []
    while pos < len(data):
        size = data[pos]
        key = data[pos + 1:pos + 1 + 2 * size].decode('utf-16-le').lstrip('@')
        kind = data[pos + 2 + 2 * size]
        pos += 3 + 2 * size
        if kind == 0x26:
            size = data[pos + 1]
            value = int.from_bytes(data[pos + 2:pos + 2 + size], 'little', signed=True) if size else None
            pos += 2 + size
        elif kind == 0xE7:
            size = struct.unpack_from('<H', data, pos + 7)[0]
            value = None if size == 0xFFFF else data[pos + 9:pos + 9 + size].decode('utf-16-le')
            pos += 9 + (0 if size == 0xFFFF else size)
        else:
            raise ValueError('parameter type 0x%02x not handled' % kind)
        params.append((key, value))
    return name, params


def column_type(values):
    value = next((v for v in values if v is not None), '')
    if isinstance(value, int):
        return b'\x26\x08'
    if isinstance(value, float):
        return b'\x6d\x08'
    return b'\xe7\x40\x1f' + COLLATION


def encode(value, kind):
    if value is None:
        return b'\xff\xff' if kind[0] == 0xE7 else b'\x00'
    if kind[0] == 0x26:
        return b'\x08' + struct.pack('<q', value)
    if kind[0] == 0x6D:
        return b'\x08' + struct.pack('<d', value)
    text = str(value).encode('utf-16-le')
    return struct.pack('<H', len(text)) + text


def run(db, sql, params):
    cursor = db.execute(sql, params)
    if cursor.description is None:
        return done(count=max(cursor.rowcount, 0))
    rows = cursor.fetchall()
    kinds = [column_type([row[i] for row in rows]) for i in range(len(cursor.description))]
    reply = b'\x81' + struct.pack('<H', len(kinds))
    for kind, column in zip(kinds, cursor.description):
        reply += struct.pack('<IH', 0, 1) + kind + b_varchar(column[0])
    for row in rows:
        reply += b'\xd1' + b''.join(encode(v, k) for v, k in zip(row, kinds))
    return reply + done(count=len(rows))


def answer(db, kind, data):
    if kind == 0x01:
        return run(db, data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {})
    name, params = read_rpc(data)
    if name == 'sp_executesql':
        return run(db, params[0][1], dict(params[2:]))
    try:
        body = db.execute('SELECT Body FROM Procedures WHERE Name = ?', (name,)).fetchone()
    except sqlite3.Error:
        body = None
    if body is None:
        return error(2812, "Could not find stored procedure '%s'." % name)
    return run(db, body[0], dict(params))


def serve(sock, folder):
    db = None
    try:
        while True:
            kind, data = read_message(sock)
            if kind == 0x12:
                reply = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([16, 0, 0, 0, 0, 0, 2])
            elif kind == 0x10:
                offset, length = struct.unpack_from('<HH', data, 68)
                db = open_database(folder, data[offset:offset + 2 * length].decode('utf-16-le'))
                ack = b'\x01\x74\x00\x00\x04' + b_varchar('stub') + b'\x10\x00\x00\x00'
                reply = token(0xAD, ack) + token(0xE3, b'\x07\x05' + COLLATION + b'\x00') + done(0)
            elif kind == 0x06:
                reply = done(0x20)
            else:
                try:
                    reply = answer(db, kind, data)
                except (sqlite3.Error, sqlite3.Warning, ValueError) as ex:
                    reply = error(50000, str(ex))
            send(sock, reply)
    except (EOFError, OSError):
        pass
    finally:
        sock.close()
        if db:
            db.close()


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('--port', type=int, default=1433)
    parser.add_argument('--data', default=os.path.join(HERE, 'data'))
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    listener = socket.create_server(('127.0.0.1', args.port))
    print('listening on 127.0.0.1:%d' % args.port, flush=True)
    while True:
        sock, _ = listener.accept()
        threading.Thread(target=serve, args=(sock, args.data), daemon=True).start()


if __name__ == '__main__':
    main()
