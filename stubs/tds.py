#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for running ZalleBex here: a small TDS 7.4 server over TCP.

It answers only what ZalleBex's Sql and Motor classes send, doing the work on a folder of its own:
each database is a file <root>/<name>.mdf (master, model and msdb are made at start), its size taken
from the file; BACKUP DATABASE writes that database's backup to the given path and records it, so
msdb.dbo.backupset gives the last full backup; the CREATE LOGIN / sp_addsrvrolemember batch records the
login. SQL logins are given at start; no TLS (PRELOGIN answers encryption NOT_SUP).

    python3 stubs/tds.py --root /tmp/sql --login sa:Sifre123 [--edition 4] [--version 16.0.1000.6] [--port 1433]

--edition is SERVERPROPERTY('EngineEdition'): 4 is Express (no backup compression), 2 Standard, 3 Enterprise;
before version 10.50 (2008 R2) only Enterprise compresses backups.
With --port 0 a free port is taken. The first line printed is "PORT <n>" once it listens.
"""
import argparse
import datetime
import json
import os
import re
import socketserver
import struct
import sys
import threading
import zlib

# SQL_Latin1_General_CP1_CI_AS
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
EDITIONS = {2: 'Standard Edition', 3: 'Enterprise Edition', 4: 'Express Edition'}
SYSTEM_DBS = ['master', 'tempdb', 'model', 'msdb']

opts = None
logins = {}
lock = threading.Lock()


class SqlError(Exception):
    def __init__(self, number, message, cls=16, state=1):
        Exception.__init__(self, message)
        self.number, self.message, self.cls, self.state = number, message, cls, state


# ---------- the server's state on disk ----------

def state_file(name):
    return os.path.join(opts.root, name)


def load(name):
    try:
        with open(state_file(name)) as f:
            return json.load(f)
    except (OSError, ValueError):
        return []


def save(name, data):
    with open(state_file(name), 'w') as f:
        json.dump(data, f, indent=1)


def databases():
    """[(name, database_id, size_mb)]; system databases keep their ids, the others follow by name."""
    names = sorted(f[:-4] for f in os.listdir(opts.root) if f.endswith('.mdf'))
    result = []
    for n in names:
        db_id = SYSTEM_DBS.index(n) + 1 if n in SYSTEM_DBS else 5 + [x for x in names if x not in SYSTEM_DBS].index(n)
        result.append((n, db_id, os.path.getsize(state_file(n + '.mdf')) / 1048576.0))
    return result


# ---------- TDS encoding ----------

def us_varchar(s):
    b = s.encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


def b_varchar(s):
    b = s.encode('utf-16-le')
    return struct.pack('<B', len(b) // 2) + b


def env_change(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xE3' + struct.pack('<H', len(body)) + body


def done(status=0, count=None, cmd=0xC1):
    if count is not None:
        status |= 0x10
    return b'\xFD' + struct.pack('<HHQ', status, cmd, count or 0)


def error_token(e):
    body = (struct.pack('<iBB', e.number, e.state, e.cls) + us_varchar(e.message) + b_varchar('ZALLEBEX-SQL')
            + b_varchar('') + struct.pack('<i', 1))
    return b'\xAA' + struct.pack('<H', len(body)) + body


def sql_datetime(t):
    base = datetime.datetime(1900, 1, 1)
    d = t - base
    ticks = round((d.seconds + d.microseconds / 1e6) * 300)
    return struct.pack('<iI', d.days, ticks)


def result_set(columns, rows):
    """columns: [(name, kind)] with kind 'nvarchar', 'int', 'float' or 'datetime'."""
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, kind in columns:
        out += struct.pack('<IH', 0, 0x0001)  # user type, flags: nullable
        if kind == 'nvarchar':
            out += b'\xE7' + struct.pack('<H', 512) + COLLATION
        elif kind == 'int':
            out += b'\x26\x04'
        elif kind == 'float':
            out += b'\x6D\x08'
        else:
            out += b'\x6F\x08'
        out += b_varchar(name)
    for row in rows:
        out += b'\xD1'
        for (name, kind), v in zip(columns, row):
            if v is None:
                out += b'\xFF\xFF' if kind == 'nvarchar' else b'\x00'
            elif kind == 'nvarchar':
                b = v.encode('utf-16-le')
                out += struct.pack('<H', len(b)) + b
            elif kind == 'int':
                out += struct.pack('<Bi', 4, v)
            elif kind == 'float':
                out += struct.pack('<Bd', 8, v)
            else:
                out += b'\x08' + sql_datetime(v)
    return out + done(0, len(rows))


# ---------- what ZalleBex sends ----------

def run_sql(text, params):
    sql = ' '.join(text.split())
    if 'FROM sys.databases' in sql:
        rows = [(n, i, mb) for n, i, mb in databases() if n != 'tempdb']
        rows.sort(key=lambda r: (r[1] <= 4, r[0]))
        return result_set([('name', 'nvarchar'), ('database_id', 'int'), ('mb', 'float')], rows)
    if 'msdb.dbo.backupset' in sql:
        last = {}
        for b in load('backupset.json'):
            if b['type'] == 'D':
                last[b['database_name']] = max(last.get(b['database_name'], ''), b['backup_finish_date'])
        rows = [(n, datetime.datetime.strptime(t, '%Y-%m-%dT%H:%M:%S')) for n, t in sorted(last.items())]
        return result_set([('database_name', 'nvarchar'), ('', 'datetime')], rows)
    if "SERVERPROPERTY('EngineEdition')" in sql:
        return result_set([('', 'int'), ('', 'nvarchar')], [(opts.edition, opts.version)])
    if sql.upper() == 'SELECT @@VERSION':
        text = 'SQL Server stand-in %s (%s)\n\tZalleBex test host' % (opts.version, EDITIONS.get(opts.edition, 'Edition %d' % opts.edition))
        return result_set([('', 'nvarchar')], [(text,)])
    m = re.match(r"BACKUP DATABASE \[((?:[^\]]|\]\])+)\] TO DISK = (@\w+) WITH (.*?);?$", sql, re.I)
    if m:
        return backup(m.group(1).replace(']]', ']'), params.get(m.group(2)), [w.strip().upper() for w in m.group(3).split(',')])
    m = re.search(r"CREATE LOGIN \[([^\]]+)\].*sp_addsrvrolemember N'([^']+)', N'([^']+)'", sql, re.I)
    if m:
        with lock:
            known = load('logins.json')
            if not any(l['name'] == m.group(1) for l in known):
                known.append({'name': m.group(1), 'roles': []})
            for l in known:
                if l['name'] == m.group(2) and m.group(3) not in l['roles']:
                    l['roles'].append(m.group(3))
            save('logins.json', known)
        return done(0, None, 0xE0)
    raise SqlError(102, "Incorrect syntax near '%s'." % sql[:40], 15)


def backup(db, path, options):
    if not any(n == db for n, _, _ in databases()) or db == 'tempdb':
        raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % db)
    major, minor = [int(x) for x in opts.version.split('.')[:2]]
    if 'COMPRESSION' in options and (opts.edition == 4 or (major, minor) < (10, 50) and opts.edition != 3):
        raise SqlError(1844, 'BACKUP DATABASE WITH COMPRESSION is not supported on %s.' % EDITIONS.get(opts.edition, 'this edition'))
    if not path:
        raise SqlError(137, 'Must declare the scalar variable "@d".', 15)
    with open(state_file(db + '.mdf'), 'rb') as f:
        data = f.read()
    header = ('TAPE ZalleBex stand-in backup of [%s] at %s\n' % (db, datetime.datetime.now().isoformat())).encode()
    try:
        with open(path, 'wb') as f:
            f.write(header + (zlib.compress(data) if 'COMPRESSION' in options else data))
    except OSError as e:
        raise SqlError(3201, 'Cannot open backup device \'%s\'. Operating system error %s.' % (path, e.strerror))
    with lock:
        sets = load('backupset.json')
        sets.append({'database_name': db, 'type': 'D', 'physical_device_name': path,
                     'backup_finish_date': datetime.datetime.now().strftime('%Y-%m-%dT%H:%M:%S'),
                     'compressed': 'COMPRESSION' in options})
        save('backupset.json', sets)
    return done(0, None, 0xE3)  # no rows; the client only waits for DONE


# ---------- TDS decoding ----------

def skip_all_headers(data):
    return data[struct.unpack_from('<I', data, 0)[0]:] if len(data) >= 4 else data


def read_rpc(data):
    """Returns (statement, {param: value}) of an sp_executesql RPC."""
    data = skip_all_headers(data)
    pos = 0
    n = struct.unpack_from('<H', data, pos)[0]
    pos += 2
    if n == 0xFFFF:
        proc = struct.unpack_from('<H', data, pos)[0]
        pos += 2
        if proc != 10:
            raise SqlError(2812, 'Could not find stored procedure id %d.' % proc)
    else:
        proc = data[pos:pos + 2 * n].decode('utf-16-le')
        pos += 2 * n
        if proc.lower() not in ('sp_executesql', 'sys.sp_executesql'):
            raise SqlError(2812, "Could not find stored procedure '%s'." % proc)
    pos += 2  # option flags
    values = []
    while pos < len(data):
        nlen = data[pos]
        name = data[pos + 1:pos + 1 + 2 * nlen].decode('utf-16-le')
        pos += 1 + 2 * nlen + 1  # name, status flags
        kind = data[pos]
        pos += 1
        if kind in (0xE7, 0xEF):
            maxlen = struct.unpack_from('<H', data, pos)[0]
            pos += 2 + 5
            if maxlen == 0xFFFF:  # nvarchar(max): PLP chunks
                total = struct.unpack_from('<Q', data, pos)[0]
                pos += 8
                chunks = b''
                if total != 0xFFFFFFFFFFFFFFFF:
                    while True:
                        clen = struct.unpack_from('<I', data, pos)[0]
                        pos += 4
                        if clen == 0:
                            break
                        chunks += data[pos:pos + clen]
                        pos += clen
                    values.append((name, chunks.decode('utf-16-le')))
                else:
                    values.append((name, None))
            else:
                vlen = struct.unpack_from('<H', data, pos)[0]
                pos += 2
                values.append((name, None if vlen == 0xFFFF else data[pos:pos + vlen].decode('utf-16-le')))
                pos += 0 if vlen == 0xFFFF else vlen
        elif kind == 0x63:  # ntext
            pos += 4 + 5
            vlen = struct.unpack_from('<i', data, pos)[0]
            pos += 4
            values.append((name, data[pos:pos + max(vlen, 0)].decode('utf-16-le')))
            pos += max(vlen, 0)
        else:
            raise SqlError(8016, 'Parameter type 0x%02X is not supported here.' % kind)
    statement = values[0][1]
    declared = re.findall(r'(@\w+)', values[1][1]) if len(values) > 1 and values[1][1] else []
    params = {}
    for i, (name, value) in enumerate(values[2:]):
        params[name or (declared[i] if i < len(declared) else '@p%d' % i)] = value
    return statement, params


def read_login(data):
    def field(at):
        off, cch = struct.unpack_from('<HH', data, at)
        return data[off:off + 2 * cch]
    user = field(40).decode('utf-16-le')
    password = bytes(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16-le')
    database = field(68).decode('utf-16-le') or 'master'
    size = struct.unpack_from('<I', data, 8)[0]
    return user, password, database, size


class Handler(socketserver.BaseRequestHandler):
    def recv_exact(self, n):
        buf = b''
        while len(buf) < n:
            part = self.request.recv(n - len(buf))
            if not part:
                raise EOFError
            buf += part
        return buf

    def read_message(self):
        kind, data = None, b''
        while True:
            head = self.recv_exact(8)
            kind, status, length = head[0], head[1], struct.unpack('>H', head[2:4])[0]
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, data

    def send_message(self, payload, kind=0x04):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for i, c in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(c) + 8, 0, (i + 1) % 256, 0) + c)

    def handle(self):
        self.packet_size = 4096
        try:
            while True:
                kind, data = self.read_message()
                if kind == 0x12:
                    self.prelogin()
                elif kind == 0x10:
                    if not self.login(data):
                        return
                elif kind in (0x01, 0x03):
                    self.execute(kind, data)
                elif kind == 0x06:
                    self.send_message(done(0x20))
                else:
                    self.send_message(error_token(SqlError(4002, 'Unexpected packet type %d.' % kind, 20)) + done(0x02))
        except (EOFError, ConnectionError):
            pass

    def prelogin(self):
        options = [(0, bytes([16, 0, 0x03, 0xE8, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        head, body = b'', b''
        offset = len(options) * 5 + 1
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        self.send_message(head + b'\xFF' + body)

    def login(self, data):
        user, password, database, size = read_login(data)
        if logins.get(user) != password or user == '':
            e = SqlError(18456, "Login failed for user '%s'." % user, 14)
            self.send_message(error_token(e) + done(0x02, None, 0))
            return False
        self.packet_size = max(512, min(size or 4096, 32767))
        ack = b'\x01' + bytes([0x74, 0, 0, 0x04]) + b_varchar('Microsoft SQL Server') + bytes([16, 0, 0x03, 0xE8])
        self.send_message(
            env_change(1, b_varchar(database), b_varchar('master'))
            + env_change(7, bytes([5]) + COLLATION, b'\x00')
            + env_change(4, b_varchar(str(self.packet_size)), b_varchar('4096'))
            + b'\xAD' + struct.pack('<H', len(ack)) + ack
            + done(0, None, 0))
        return True

    def execute(self, kind, data):
        try:
            if kind == 0x01:
                reply = run_sql(skip_all_headers(data).decode('utf-16-le'), {})
            else:
                reply = run_sql(*read_rpc(data))
            self.send_message(reply)
        except SqlError as e:
            self.send_message(error_token(e) + done(0x02, None, 0))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global opts
    ap = argparse.ArgumentParser(description='SQL Server (TDS) stand-in')
    ap.add_argument('--root', required=True)
    ap.add_argument('--login', action='append', default=[], help='user:password')
    ap.add_argument('--edition', type=int, default=4)
    ap.add_argument('--version', default='16.0.1000.6')
    ap.add_argument('--port', type=int, default=1433)
    opts = ap.parse_args()
    opts.root = os.path.abspath(opts.root)
    os.makedirs(opts.root, exist_ok=True)
    for name in SYSTEM_DBS:
        path = state_file(name + '.mdf')
        if not os.path.exists(path):
            with open(path, 'wb') as f:
                f.write(os.urandom(64 * 1024))
    for l in opts.login:
        user, _, password = l.partition(':')
        logins[user] = password
    server = Server(('127.0.0.1', opts.port), Handler)
    print('PORT %d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    sys.exit(main())
