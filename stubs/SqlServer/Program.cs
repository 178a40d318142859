// Stand-in for SQL Server (not the real product): a small TDS 7.4 server on 127.0.0.1 for System.Data.SqlClient
// (no encryption). It answers PRELOGIN/LOGIN7, SQL batches and RPC calls (stored procedures, sp_executesql),
// and hands the work to SQLite through Engine.cs.
// Usage: SqlServer <schema.sql> [more.sql ...] [--port N]
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

/// <summary>
/// Loads each schema script given on the command line into one shared Engine, exiting with code 1
/// at the first script that raises TsqlError. It then accepts connections on the loopback port and
/// serves each one on a background Tds thread. Tds reassembles packets, dispatches each message by
/// type and buffers the reply tokens before sending them in packets. Col converts RPC parameters
/// and result values between the wire and Engine values.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        int port = 1433; var files = new List<string>();
        for (int i = 0; i < args.Length; i++) if (args[i] == "--port") port = int.Parse(args[++i]); else files.Add(args[i]);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var db = new Engine();
        foreach (var f in files)
            try { db.RunScript(File.ReadAllText(f)); }
            catch (TsqlError e) { Console.Error.WriteLine($"{f}: {e.Message}"); return 1; }
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        while (true)
        {
            var c = l.AcceptTcpClient();
            new Thread(() => new Tds(c, db).Run()) { IsBackground = true }.Start();
        }
    }
}

// One client connection.
class Tds : IOut
{
    public static readonly byte[] Coll = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly TcpClient cl; readonly NetworkStream ns; readonly Engine db; readonly Session ss = new();
    readonly MemoryStream ms = new(); readonly BinaryWriter w; int pkt = 4096, newPkt, lastDone = -1;

    public Tds(TcpClient c, Engine d) { cl = c; ns = c.GetStream(); db = d; w = new BinaryWriter(ms, Encoding.Unicode); }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, data) = Read();
                if (data == null) break;
                ms.SetLength(0); lastDone = -1;
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x06: Done(0xFD, 0x20, 0, 0); break; // attention: acknowledge
                    // A real SQL Server begins, commits or rolls back a transaction for this
                    // request; this stub changes no state and only answers DONE.
                    case 0x0E: Done(0xFD, 0, 0, 0); break;    // transaction manager request: nothing to do
                    default: return;
                }
                Send();
                if (newPkt > 0) { pkt = newPkt; newPkt = 0; } // packet size agreed at login applies from the next answer
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally { cl.Close(); }
    }

    // A message may span several packets; the last one has status bit 0x01 (EOM).
    (int, byte[]) Read()
    {
        var body = new MemoryStream(); var h = new byte[8];
        while (true)
        {
            if (!Fill(h)) return (0, null);
            var p = new byte[((h[2] << 8) | h[3]) - 8];
            if (!Fill(p)) return (0, null);
            body.Write(p);
            if ((h[1] & 1) != 0) return (h[0], body.ToArray());
        }
    }

    bool Fill(byte[] b)
    {
        for (int o = 0, n; o < b.Length; o += n) if ((n = ns.Read(b, o, b.Length - o)) <= 0) return false;
        return true;
    }

    void Send()
    {
        var data = ms.ToArray(); int off = 0; byte id = 1;
        do
        {
            int n = Math.Min(pkt - 8, data.Length - off); bool last = off + n >= data.Length;
            ns.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, id++, 0 });
            ns.Write(data, off, n); off += n;
        } while (off < data.Length);
    }

    /// <summary>
    /// The client's PRELOGIN options are never read and the answer is fixed. Encryption is refused,
    /// whereas a real SQL Server offers it, so clients must connect with encryption off.
    /// </summary>
    void PreLogin()
    {
        byte[] opts = { 0, 1, 2, 4 }, lens = { 6, 1, 1, 1 }; int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++) { w.Write(opts[i]); w.Write((byte)(off >> 8)); w.Write((byte)off); w.Write((byte)0); w.Write(lens[i]); off += lens[i]; }
        w.Write((byte)0xFF);
        w.Write(new byte[] { 13, 0, 0x0F, 0xA0, 0, 0 }); // version 13.0.4000
        w.Write((byte)2); // ENCRYPT_NOT_SUP
        w.Write((byte)0); // instance: matches
        w.Write((byte)0); // no MARS
    }

    /// <summary>
    /// Any login name and password are accepted, and the requested database is reported without a
    /// check. A real SQL Server verifies all of these and refuses the login on failure.
    /// </summary>
    void Login(byte[] d)
    {
        int size = BitConverter.ToInt32(d, 8);
        string dbn = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), BitConverter.ToUInt16(d, 70) * 2);
        if (dbn == "") dbn = "master";
        EnvChange(1, dbn, "master");
        Tok(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Coll); b.Write((byte)0); });
        EnvChange(2, "us_english", "");
        Tok(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BV(b, "SQL Server stand-in"); b.Write(new byte[] { 13, 0, 0x0F, 0xA0 }); });
        if (size is >= 512 and <= 32767) { EnvChange(4, size.ToString(), "4096"); newPkt = size; }
        Done(0xFD, 0, 0, 0);
    }

    void Batch(byte[] d)
    {
        int h = Headers(d);
        Exec(() => db.RunBatch(Encoding.Unicode.GetString(d, h, d.Length - h), new Ctx(ss, this)), false);
    }

    void Rpc(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d), Encoding.Unicode); r.BaseStream.Position = Headers(d);
        int nl = r.ReadUInt16();
        // Only procedure ID 10, sp_executesql, is recognised. A real SQL Server also runs the
        // other well-known IDs, such as sp_prepare and sp_execute; here they get the name
        // "unknown".
        string name = nl == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "unknown") : Encoding.Unicode.GetString(r.ReadBytes(nl * 2));
        r.ReadUInt16(); // option flags
        var ps = new List<Param>();
        while (r.BaseStream.Position < d.Length)
        {
            int b0 = r.ReadByte();
            if (b0 == 0x80 || b0 == 0xFF) break; // a further RPC in the same request: not used by the callers
            string pn = Encoding.Unicode.GetString(r.ReadBytes(b0 * 2)); int st = r.ReadByte();
            var (col, v) = Col.ReadParam(r);
            ps.Add(new Param(pn, v, (st & 1) != 0, col));
        }
        var c = new Ctx(ss, this) { InProc = true };
        Exec(() =>
        {
            int rs = db.RunRpc(name, ps, c);
            w.Write((byte)0x79); w.Write(rs); // RETURNSTATUS
            for (int i = 0; i < ps.Count; i++)
            {
                if (!ps[i].Output) continue;
                c.Vars.TryGetValue((ps[i].Name.StartsWith('@') ? ps[i].Name : "@" + ps[i].Name).ToLowerInvariant(), out var v);
                var col = ps[i].Type.K == 's' && Fn.ToStr(v)?.Length > 4000 ? new Col { K = 'S' } : ps[i].Type;
                w.Write((byte)0xAC); w.Write((ushort)i); BV(w, ps[i].Name); w.Write((byte)1); w.Write(0u); w.Write((ushort)1);
                col.WriteType(w); col.WriteValue(w, v);
            }
            Done(0xFE, 0, 0xE0, 0);
        }, true);
    }

    void Exec(Action a, bool proc)
    {
        try
        {
            // One lock on the shared Engine makes the requests of all connections run one at a
            // time, where a real SQL Server runs sessions concurrently.
            lock (db) a();
            if (lastDone >= 0 && lastDone + 12 == ms.Length && (proc || ms.GetBuffer()[lastDone - 1] == 0xFD))
                ms.GetBuffer()[lastDone] &= 0xFE; // the last DONE says: no more results
            else if (!proc) Done(0xFD, 0, 0, 0);
        }
        catch (Exception e)
        {
            var err = e as TsqlError ?? new TsqlError(50000, e.Message);
            var msg = err.Message;
            Tok(0xAA, b =>
            {
                b.Write(err.Number); b.Write((byte)1); b.Write((byte)16); b.Write((ushort)msg.Length); b.Write(Encoding.Unicode.GetBytes(msg));
                BV(b, "127.0.0.1"); BV(b, ""); b.Write(1);
            });
            Done(proc ? (byte)0xFE : (byte)0xFD, 2, 0, 0);
        }
    }

    // ALL_HEADERS (TDS 7.2+) before the text of a batch or the RPC name.
    static int Headers(byte[] d) { uint t = d.Length >= 4 ? BitConverter.ToUInt32(d, 0) : 0; return t >= 4 && t <= d.Length ? (int)t : 0; }

    public void Result(string[] names, string[] decls, List<object[]> rows)
    {
        var cols = names.Select((n, i) => Col.For(decls[i], rows, i)).ToArray();
        w.Write((byte)0x81); w.Write((ushort)cols.Length);
        for (int i = 0; i < cols.Length; i++) { w.Write(0u); w.Write((ushort)1); cols[i].WriteType(w); BV(w, names[i]); }
        foreach (var row in rows) { w.Write((byte)0xD1); for (int i = 0; i < cols.Length; i++) cols[i].WriteValue(w, row[i]); }
    }

    public void Done(Ctx c, byte cmd, long count) => Done(c.InProc ? (byte)0xFF : (byte)0xFD, (ushort)(c.NoCount ? 1 : 0x11), cmd, count);

    void Done(byte tok, ushort status, ushort cmd, long count) { w.Write(tok); lastDone = (int)ms.Position; w.Write(status); w.Write(cmd); w.Write(count); }

    void Tok(byte t, Action<BinaryWriter> f)
    {
        var m = new MemoryStream(); f(new BinaryWriter(m, Encoding.Unicode));
        w.Write(t); w.Write((ushort)m.Length); w.Write(m.ToArray());
    }

    void EnvChange(byte type, string nv, string ov) => Tok(0xE3, b => { b.Write(type); BV(b, nv); BV(b, ov); });
    public static void BV(BinaryWriter b, string s) { b.Write((byte)s.Length); b.Write(Encoding.Unicode.GetBytes(s)); }
}

// A column or parameter type as sent on the wire: i int, l bigint, b bit, f float, d decimal(P,S), t datetime,
// s nvarchar(4000), S nvarchar(max), x varbinary(max).
class Col
{
    public char K; public byte P = 18, S;
    static readonly DateTime Base = new(1900, 1, 1);
    static readonly System.Text.RegularExpressions.Regex IsDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$"); // as Fn.Fmt writes

    // From the declared column type that Engine.CreateTable wrote, else from the values themselves.
    public static Col For(string decl, List<object[]> rows, int i)
    {
        var d = (decl ?? "").ToLowerInvariant(); var c = new Col();
        switch (d)
        {
            case "int": c.K = 'i'; break;
            case "bigint": c.K = 'l'; break;
            case "bit": c.K = 'b'; break;
            case "float": c.K = 'f'; break;
            case "datetime": c.K = 't'; break;
            case "nvarchar": c.K = 's'; break;
            case "varbinary": c.K = 'x'; break;
            default:
                if (d.StartsWith("decimal_")) { var p = d.Split('_'); c.K = 'd'; c.P = byte.Parse(p[1]); c.S = byte.Parse(p[2]); break; }
                var vs = rows.Select(r => r[i]).Where(v => v != null).ToList();
                c.K = vs.Count > 0 && vs.All(v => v is string x && IsDate.IsMatch(x)) ? 't' : vs.Count == 0 || vs.Any(v => v is string) ? 's' : vs.Any(v => v is byte[]) ? 'x' : vs.Any(v => v is double) ? 'f' : 'i';
                break;
        }
        if (c.K == 'i' && rows.Any(r => Fn.ToLong(r[i]) is long x && (x > int.MaxValue || x < int.MinValue))) c.K = 'l';
        if (c.K == 's' && rows.Any(r => Fn.ToStr(r[i])?.Length > 4000)) c.K = 'S';
        return c;
    }

    public void WriteType(BinaryWriter w)
    {
        switch (K)
        {
            case 'i': w.Write((byte)0x26); w.Write((byte)4); break;
            case 'l': w.Write((byte)0x26); w.Write((byte)8); break;
            case 'b': w.Write((byte)0x68); w.Write((byte)1); break;
            case 'f': w.Write((byte)0x6D); w.Write((byte)8); break;
            case 'd': w.Write((byte)0x6A); w.Write((byte)17); w.Write(P); w.Write(S); break;
            case 't': w.Write((byte)0x6F); w.Write((byte)8); break;
            case 's': w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Tds.Coll); break;
            case 'S': w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Tds.Coll); break;
            default: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
        }
    }

    public void WriteValue(BinaryWriter w, object v)
    {
        switch (K)
        {
            case 'i': if (Fn.ToLong(v) is long i) { w.Write((byte)4); w.Write((int)i); } else w.Write((byte)0); break;
            case 'l': if (Fn.ToLong(v) is long l) { w.Write((byte)8); w.Write(l); } else w.Write((byte)0); break;
            case 'b': if (Fn.ToLong(v) is long b) { w.Write((byte)1); w.Write((byte)(b != 0 ? 1 : 0)); } else w.Write((byte)0); break;
            case 'f': if (Fn.ToDouble(v) is double f) { w.Write((byte)8); w.Write(f); } else w.Write((byte)0); break;
            case 'd':
                if (Fn.ToDec(v) is not decimal m) { w.Write((byte)0); break; }
                m = Math.Round(m, S);
                var mag = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, S)).ToByteArray(isUnsigned: true);
                w.Write((byte)17); w.Write((byte)(m < 0 ? 0 : 1)); w.Write(mag); w.Write(new byte[16 - mag.Length]);
                break;
            case 't':
                if (Fn.ToDate(v) is not DateTime t) { w.Write((byte)0); break; }
                int days = (t.Date - Base).Days; long ticks = (long)Math.Round((t - t.Date).Ticks * 0.3 / TimeSpan.TicksPerMillisecond);
                if (ticks >= 25920000) { days++; ticks = 0; }
                w.Write((byte)8); w.Write(days); w.Write((uint)ticks);
                break;
            case 's':
                if (Fn.ToStr(v) is not string s) { w.Write((ushort)0xFFFF); break; }
                w.Write((ushort)(s.Length * 2)); w.Write(Encoding.Unicode.GetBytes(s));
                break;
            default: // PLP: total length, one chunk, terminator
                var bytes = v == null ? null : K == 'S' ? Encoding.Unicode.GetBytes(Fn.ToStr(v)) : v as byte[] ?? Encoding.UTF8.GetBytes(Fn.ToStr(v));
                if (bytes == null) { w.Write(ulong.MaxValue); break; }
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write((uint)bytes.Length); w.Write(bytes); }
                w.Write(0u);
                break;
        }
    }

    // TYPE_INFO and value of one RPC parameter.
    public static (Col, object) ReadParam(BinaryReader r)
    {
        int t = r.ReadByte(); var c = new Col { K = 's' }; int l;
        switch (t)
        {
            case 0x26: // INTN
                c.K = r.ReadByte() == 8 ? 'l' : 'i'; l = r.ReadByte();
                return (c, l switch { 0 => null, 1 => (object)(long)r.ReadByte(), 2 => (long)r.ReadInt16(), 4 => (long)r.ReadInt32(), _ => r.ReadInt64() });
            case 0x68: r.ReadByte(); c.K = 'b'; return (c, r.ReadByte() == 0 ? null : r.ReadByte() != 0);
            case 0x6D: r.ReadByte(); c.K = 'f'; l = r.ReadByte(); return (c, l == 0 ? null : l == 4 ? (double)r.ReadSingle() : r.ReadDouble());
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                r.ReadByte(); c.K = 'd'; c.P = r.ReadByte(); c.S = r.ReadByte(); l = r.ReadByte();
                if (l == 0) return (c, null);
                bool pos = r.ReadByte() == 1; var m = (decimal)new BigInteger(r.ReadBytes(l - 1), isUnsigned: true) / (decimal)Math.Pow(10, c.S);
                return (c, pos ? m : -m);
            }
            case 0x6E: // MONEYN
                r.ReadByte(); c.K = 'd'; c.P = 19; c.S = 4; l = r.ReadByte();
                return (c, l == 0 ? null : (l == 4 ? r.ReadInt32() : ((long)r.ReadInt32() << 32) | r.ReadUInt32()) / 10000m);
            case 0x6F: // DATETIMN
                r.ReadByte(); c.K = 't'; l = r.ReadByte();
                if (l == 0) return (c, null);
                if (l == 4) { int dd = r.ReadUInt16(); return (c, Base.AddDays(dd).AddMinutes(r.ReadUInt16())); }
                int days = r.ReadInt32(); return (c, Base.AddDays(days).AddTicks((long)Math.Round(r.ReadUInt32() * 10000 / 0.3)));
            case 0x28: c.K = 't'; return (c, r.ReadByte() == 0 ? null : DateTime.MinValue.AddDays(U24(r)));
            // A TIME value becomes a string here and a DATETIMEOFFSET loses its offset, whereas a
            // real SQL Server keeps both types.
            case 0x29: case 0x2A: case 0x2B: // TIMEN, DATETIME2N, DATETIMEOFFSETN
            {
                int sc = r.ReadByte(); c.K = t == 0x29 ? 's' : 't'; l = r.ReadByte();
                if (l == 0) return (c, null);
                var tb = r.ReadBytes(sc <= 2 ? 3 : sc <= 4 ? 4 : 5); long tv = 0;
                for (int i = tb.Length - 1; i >= 0; i--) tv = (tv << 8) | tb[i];
                var time = TimeSpan.FromTicks(tv * (long)Math.Pow(10, 7 - sc));
                if (t == 0x29) return (c, time.ToString());
                var date = DateTime.MinValue.AddDays(U24(r)) + time;
                if (t == 0x2B) r.ReadInt16();
                return (c, date);
            }
            case 0x24: r.ReadByte(); return (c, r.ReadByte() == 0 ? null : new Guid(r.ReadBytes(16)).ToString());
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD: // var/char, nvar/nchar, var/binary
            {
                int ml = r.ReadUInt16(); bool bin = t == 0xA5 || t == 0xAD;
                if (!bin) r.ReadBytes(5);
                c.K = bin ? 'x' : ml == 0xFFFF ? 'S' : 's';
                byte[] b = ml == 0xFFFF ? Plp(r) : (l = r.ReadUInt16()) == 0xFFFF ? null : r.ReadBytes(l);
                return (c, b == null ? null : bin ? b : (t >= 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(b));
            }
            case 0x63: case 0x23: case 0x22: // NTEXT, TEXT, IMAGE
            {
                r.ReadInt32(); if (t != 0x22) r.ReadBytes(5);
                c.K = t == 0x22 ? 'x' : 'S'; l = r.ReadInt32();
                if (l < 0) return (c, null);
                var b = r.ReadBytes(l);
                return (c, t == 0x22 ? b : (t == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(b));
            }
            // A real SQL Server also accepts types such as sql_variant and table-valued
            // parameters, which end the request here with error 8016.
            default: throw new TsqlError(8016, $"The SQL Server stand-in does not read parameters of TDS type 0x{t:X2}.");
        }
    }

    static int U24(BinaryReader r) { var b = r.ReadBytes(3); return b[0] | (b[1] << 8) | (b[2] << 16); }

    static byte[] Plp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var m = new MemoryStream();
        for (uint n; (n = r.ReadUInt32()) != 0;) m.Write(r.ReadBytes((int)n));
        return m.ToArray();
    }
}
