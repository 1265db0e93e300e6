#!/usr/bin/env python3
"""Stand-in for the host's Microsoft SQL Server: the part of TDS 7.4 that Mono's
System.Data.SqlClient uses here, on SQLite. Usage: tds.py <port> <database file>
(the file is created from cobra.sql when missing)."""
import datetime, os, re, socketserver, sqlite3, struct, sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET = 4096
EPOCH = datetime.date(1, 1, 1)
REWRITES = [
    (r"if\s+not\s+exists\s*\(.*?\)\s*CREATE\s+TABLE", "CREATE TABLE IF NOT EXISTS "),
    (r"if\s+exists\s*\(.*?\)\s*drop\s+table", "DROP TABLE IF EXISTS"),
    (r"\btruncate\s+table\b", "DELETE FROM"),
    (r"\s*\bON\s*\[PRIMARY\]", ""),
    (r"\[(int|nvarchar|date)\]", r"\1"),
    (r"\bint\s+identity\b", "INTEGER"),
    (r"\bN'", "'"),
    (r"\bINFORMATION_SCHEMA\.COLUMNS\b", "INFORMATION_SCHEMA_COLUMNS"),
]


def rewrite(sql):
    for pattern, repl in REWRITES:
        sql = re.sub(pattern, repl, sql, flags=re.I | re.S)
    return sql


def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def done(status=0x10, count=0, token=0xFD):
    return struct.pack("<BHHQ", token, status, 0, count)


def error(message):
    body = struct.pack("<IBB", 50000, 1, 16) + struct.pack("<H", len(message)) + message.encode("utf-16-le")
    body += b_varchar("tds.py") + b_varchar("") + struct.pack("<I", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def kind_of(values, declared=None):
    if declared is not None:
        return "int" if "int" in declared.lower() else "date" if "date" in declared.lower() else "str"
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, int) for v in present):
        return "big" if any(abs(v) > 2**31 - 1 for v in present) else "int"
    if present and all(isinstance(v, float) for v in present):
        return "float"
    if present and all(isinstance(v, bytes) for v in present):
        return "bin"
    return "str"


TYPE_INFO = {"int": b"\x26\x04", "big": b"\x26\x08", "float": b"\x6D\x08", "date": b"\x28",
             "bin": b"\xA5" + struct.pack("<H", 5), "str": b"\xE7" + struct.pack("<H", 8000) + COLLATION}


def encode(kind, v):
    if kind in ("int", "big", "float"):
        return b"\x00" if v is None else {"int": b"\x04", "big": b"\x08", "float": b"\x08"}[kind] + struct.pack(
            {"int": "<i", "big": "<q", "float": "<d"}[kind], v)
    if kind == "date":
        return b"\x00" if v is None else b"\x03" + (datetime.date.fromisoformat(str(v)[:10]) - EPOCH).days.to_bytes(3, "little")
    if v is None:
        return b"\xFF\xFF"
    data = v if kind == "bin" else str(v).encode("utf-16-le")
    return struct.pack("<H", len(data)) + data


def result(names, kinds, rows):
    out = b"\x81" + struct.pack("<H", len(names))
    for name, kind in zip(names, kinds):
        out += struct.pack("<IH", 0, 1) + TYPE_INFO[kind] + b_varchar(name)
    for row in rows:
        out += b"\xD1" + b"".join(encode(k, v) for k, v in zip(kinds, row))
    return out


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def u(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize(fmt)))[0]

    def b_varchar(self):
        return self.take(2 * self.u("B")).decode("utf-16-le")

    def type_info(self):
        t = self.u("B")
        if t in (0xE7, 0xA7, 0xEF, 0xAF):
            return t, self.u("H"), self.take(5)
        if t in (0xA5, 0xAD):
            return t, self.u("H"), None
        if t in (0x26, 0x6D, 0x68, 0x6F, 0x2A, 0x29, 0x2B):
            return t, self.u("B"), None
        return t, None, None

    def value(self, info):
        t, size, collation = info
        fixed = {0x30: "B", 0x34: "h", 0x38: "i", 0x7F: "q", 0x32: "B", 0x3E: "d"}
        if t in fixed:
            return self.u(fixed[t])
        if t == 0x28:
            n = self.u("B")
            return str(EPOCH + datetime.timedelta(days=int.from_bytes(self.take(n), "little"))) if n else None
        if t in (0x26, 0x68, 0x6D):
            n = self.u("B")
            if n == 0:
                return None
            return struct.unpack("<" + {1: "B", 2: "h", 4: "f" if t == 0x6D else "i", 8: "d" if t == 0x6D else "q"}[n], self.take(n))[0]
        if size == 0xFFFF:
            total = self.u("Q")
            if total == 0xFFFFFFFFFFFFFFFF:
                return None
            data = b""
            while True:
                chunk = self.u("I")
                if chunk == 0:
                    break
                data += self.take(chunk)
        else:
            n = self.u("H")
            if n == 0xFFFF:
                return None
            data = self.take(n)
        return data.decode("utf-16-le") if t in (0xE7, 0xEF) else data.decode("latin-1") if t in (0xA7, 0xAF) else data


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        self.db = None
        self.bulk_table = None
        while True:
            header = self.read(8)
            if len(header) < 8:
                return
            kind, data = header[0], b""
            while True:
                data += self.read(struct.unpack(">H", header[2:4])[0] - 8)
                if header[1] & 0x01:
                    break
                header = self.read(8)
            if kind == 0x12:
                reply = b"\x00\x00\x0B\x00\x06\x01\x00\x11\x00\x01\xFF" + bytes([15, 0, 0x07, 0xD0, 0, 0]) + b"\x02"
            elif kind == 0x10:
                reply = self.login()
            elif kind == 0x01:
                reply = self.batch(data[struct.unpack("<I", data[:4])[0]:].decode("utf-16-le"))
            elif kind == 0x03:
                reply = self.rpc(Reader(data, struct.unpack("<I", data[:4])[0]))
            elif kind == 0x07:
                reply = self.bulk(Reader(data))
            else:
                reply = done(0x20)
            self.send(reply)

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                break
            data += chunk
        return data

    def send(self, payload):
        chunks = [payload[i:i + PACKET - 8] for i in range(0, len(payload), PACKET - 8)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            last = number == len(chunks)
            self.request.sendall(struct.pack(">BBHHBB", 4, 1 if last else 0, len(chunk) + 8, 51, number % 256, 0) + chunk)

    def login(self):
        self.db = sqlite3.connect(self.server.path, timeout=10, isolation_level=None, check_same_thread=False)
        self.db.execute("ATTACH DATABASE ? AS dbo", (self.server.path,))
        self.db.execute("CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT 'dbo' AS TABLE_SCHEMA, "
                        "m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME "
                        "FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table'")
        ack = b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("tds.py") + bytes([15, 0, 0, 0])
        env = b"\x07" + bytes([5]) + COLLATION + b"\x00"
        return (b"\xAD" + struct.pack("<H", len(ack)) + ack + b"\xE3" + struct.pack("<H", len(env)) + env + done(0))

    def execute(self, sql, params=()):
        """Returns the tokens of the statement's result and its row count."""
        cursor = self.db.execute(rewrite(sql), params)
        if cursor.description is None:
            return b"", max(cursor.rowcount, 0)
        rows = cursor.fetchall()
        names = [d[0] for d in cursor.description]
        kinds = [kind_of([row[i] for row in rows]) for i in range(len(names))]
        return result(names, kinds, rows), len(rows)

    def batch(self, sql):
        try:
            if re.match(r"\s*insert\s+bulk\s", sql, re.I):
                self.bulk_table = re.match(r"\s*insert\s+bulk\s+(.*?)\s*(\(|$)", sql, re.I | re.S).group(1)
                return done(0)
            fmtonly = re.search(r"SET FMTONLY ON select \* from (.*?) SET FMTONLY OFF", sql, re.S)
            if fmtonly:
                return self.table_info(fmtonly.group(1))
            tokens, count = self.execute(sql)
            return tokens + done(0x10, count)
        except sqlite3.Error as e:
            return error(str(e)) + done(0x02)

    def table_info(self, table):
        """SqlBulkCopy's look at its destination: @@trancount, the columns, their collations."""
        columns = self.db.execute("PRAGMA dbo.table_info(%s)" % re.findall(r"\w+", table)[-1]).fetchall()
        if not columns:
            raise sqlite3.OperationalError("Invalid object name '%s'." % table)
        names, kinds = [c[1] for c in columns], [kind_of(None, c[2]) for c in columns]
        collations = [(i + 1, n, COLLATION if k == "str" else None, "Latin1_General_CI_AS" if k == "str" else None)
                      for i, (n, k) in enumerate(zip(names, kinds))]
        return (result(["trancount"], ["int"], [(0,)]) + done(0x11, 1) + result(names, kinds, []) + done(0x11, 0)
                + result(["colid", "name", "tds_collation", "collation"], ["int", "str", "bin", "str"], collations)
                + done(0x10, len(collations)))

    def rpc(self, reader):
        reader.u("H")
        reader.u("H")
        reader.u("H")
        values = []
        while reader.pos < len(reader.data):
            name = reader.b_varchar()
            reader.u("B")
            values.append((name, reader.value(reader.type_info())))
        sql, params = values[0][1], {name.lstrip("@"): value for name, value in values[2:]}
        try:
            tokens, count = self.execute(sql, params)
            return tokens + done(0x10, count, 0xFF) + b"\x79" + struct.pack("<i", 0) + done(0, 0, 0xFE)
        except sqlite3.Error as e:
            return error(str(e)) + done(0x02, 0, 0xFE)

    def bulk(self, reader):
        reader.u("B")
        infos, names = [], []
        for _ in range(reader.u("H")):
            reader.u("I")
            reader.u("H")
            infos.append(reader.type_info())
            names.append(reader.b_varchar())
        rows = []
        while reader.data[reader.pos] == 0xD1:
            reader.pos += 1
            rows.append([reader.value(info) for info in infos])
        try:
            self.db.executemany("INSERT INTO %s (%s) VALUES (%s)" % (self.bulk_table, ", ".join("[%s]" % n for n in names),
                                                                  ", ".join("?" * len(names))), rows)
            return done(0x10, len(rows))
        except sqlite3.Error as e:
            return error(str(e)) + done(0x02)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    port, path = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    if not os.path.exists(path):
        with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "cobra.sql"), encoding="utf-8") as f:
            sqlite3.connect(path).executescript(rewrite(f.read()))
    server = Server(("127.0.0.1", port), Connection)
    server.path = path
    server.serve_forever()
