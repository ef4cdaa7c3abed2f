// Part of the SQL Server stand-in: a stand-in for Microsoft SQL Server used on machines where it
// does not run. This file is the server: it listens on 127.0.0.1, opens one SQLite file per
// database, and speaks TDS 7.4 to each client (PRELOGIN, LOGIN7, MARS over SMP, SQL batches,
// RPC, transaction manager requests, attention and the reset-connection flag).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace SqlServerStandIn;

/// <summary>
/// The SQL Server stand-in. <c>StandInServer.Start(0, dir)</c> listens on a free port of
/// 127.0.0.1 (see <see cref="Port"/>) and keeps each database in <c>dir/&lt;database&gt;.sqlite</c>.
/// Clients connect with Microsoft.Data.SqlClient through <see cref="ConnectionString"/>.
/// </summary>
public sealed class StandInServer : IDisposable
{
    internal const string Name = "standin";
    readonly TcpListener listener;
    readonly CancellationTokenSource stop = new();
    readonly Dictionary<string, Database> databases = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<TcpClient> clients = new();
    int nextSpid = 50;

    public int Port { get; }
    public string DataDir { get; }

    StandInServer(int port, string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        // The listener binds to the loopback address only, so unlike SQL Server, no other machine
        // can connect.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Starts listening; port 0 picks a free port.</summary>
    public static StandInServer Start(int port, string dataDir)
    {
        var server = new StandInServer(port, dataDir);
        _ = server.AcceptAsync();
        return server;
    }

    /// <summary>A connection string for SqlClient: SQL login, no encryption, MARS on.</summary>
    public string ConnectionString(string database) =>
        $"Data Source=tcp:127.0.0.1,{Port};Initial Catalog={database};User ID=sa;Password=standin;Encrypt=False;TrustServerCertificate=True;MultipleActiveResultSets=True";

    async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            client.NoDelay = true;
            lock (clients) clients.Add(client);
            int spid = Interlocked.Increment(ref nextSpid);
            _ = Task.Run(async () =>
            {
                try { await new TdsConnection(this, client, spid).RunAsync(stop.Token); }
                finally { lock (clients) clients.Remove(client); client.Dispose(); }
            });
        }
    }

    internal Database OpenDatabase(string name)
    {
        lock (databases)
        {
            if (stop.IsCancellationRequested) throw new ObjectDisposedException(nameof(StandInServer));
            if (!databases.TryGetValue(name, out var db))
            {
                string file = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                // A database name with no entry is opened here on first use, so a login to any
                // catalog succeeds; SQL Server instead fails a login whose initial catalog does
                // not exist.
                databases[name] = db = new Database(name, Path.Combine(DataDir, file + ".sqlite"));
            }
            return db;
        }
    }

    public void Stop()
    {
        if (stop.IsCancellationRequested) return;
        stop.Cancel();
        listener.Stop();
        lock (clients) foreach (var c in clients) c.Dispose();
        lock (databases)
        {
            foreach (var db in databases.Values)
            {
                db.Lock.Wait(TimeSpan.FromSeconds(5));
                db.Conn.Dispose();
            }
            databases.Clear();
        }
    }

    public void Dispose() => Stop();
}

/// <summary>One client connection: its packets, its MARS sessions and its SQL session.</summary>
sealed class TdsConnection(StandInServer server, TcpClient client, int spid)
{
    const byte Syn = 1, Ack = 2, Fin = 4, Data = 8;
    const uint Window = 16;

    /// <summary>A stream of requests: the plain TDS connection, or one SMP session of MARS.</summary>
    sealed class Mux(int sid)
    {
        public readonly int Sid = sid;
        public MemoryStream Message = new();
        public byte Type, Status;
        public bool Started;
        public readonly Channel<(byte Type, byte Status, byte[] Data)> Queue = Channel.CreateUnbounded<(byte, byte, byte[])>();
        public uint Sent, ClientWindow = 4, Received, Advertised;
        public readonly SemaphoreSlim WindowOpened = new(0);
        public volatile CancellationTokenSource? Running;
    }

    readonly NetworkStream net = client.GetStream();
    readonly SemaphoreSlim writeLock = new(1, 1);
    readonly Dictionary<int, Mux> muxes = new();
    Session? session;
    int packetSize = 4096;
    CancellationToken stopping;

    public async Task RunAsync(CancellationToken token)
    {
        stopping = token;
        var header = new byte[16];
        try
        {
            while (true)
            {
                await net.ReadExactlyAsync(header.AsMemory(0, 8), token);
                if (header[0] != 0x53)
                {
                    var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                    await net.ReadExactlyAsync(body, token);
                    Packet(MuxFor(-1), header[0], header[1], body);
                    continue;
                }
                await net.ReadExactlyAsync(header.AsMemory(8, 8), token);
                byte flags = header[1];
                int sid = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
                var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)) - 16];
                await net.ReadExactlyAsync(payload, token);
                uint seq = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), window = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
                Mux m;
                lock (muxes)
                {
                    if (flags == Syn) muxes[sid] = m = Start(new Mux(sid));
                    else if (!muxes.TryGetValue(sid, out m!)) continue;
                    if (flags == Fin) { muxes.Remove(sid); m.Queue.Writer.TryComplete(); continue; }
                }
                m.ClientWindow = window;
                m.WindowOpened.Release();
                if (flags == Data)
                {
                    m.Received = seq;
                    for (int at = 0; at + 8 <= payload.Length;)
                    {
                        int len = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(at + 2));
                        Packet(m, payload[at], payload[at + 1], payload.AsSpan(at + 8, len - 8).ToArray());
                        at += len;
                    }
                }
                if (flags == Syn || m.Received + Window - m.Advertised >= Window / 2) await Write(Smp(m, Ack, null));
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or OperationCanceledException or ObjectDisposedException or SocketException) { }
        finally
        {
            lock (muxes) foreach (var m in muxes.Values) m.Queue.Writer.TryComplete();
            if (session is { TranCount: > 0 } s && await s.Db.Lock.WaitAsync(TimeSpan.FromSeconds(5)))
            {
                try { s.Rollback(null); } catch (Exception) { } finally { s.Db.Lock.Release(); }
            }
        }
    }

    Mux MuxFor(int sid)
    {
        lock (muxes) return muxes.TryGetValue(sid, out var m) ? m : muxes[sid] = Start(new Mux(sid));
    }

    Mux Start(Mux m)
    {
        _ = Task.Run(async () =>
        {
            await foreach (var msg in m.Queue.Reader.ReadAllAsync())
            {
                try { await Handle(m, msg.Type, msg.Status, msg.Data); }
                catch (Exception e)
                {
                    if (!stopping.IsCancellationRequested) Console.Error.WriteLine($"SQL Server stand-in: connection {spid} closed: {e.Message}");
                    client.Dispose();
                    return;
                }
            }
        });
        return m;
    }

    /// <summary>Collects the packets of a message; an ATTENTION stops the request running on that stream.</summary>
    void Packet(Mux m, byte type, byte status, byte[] data)
    {
        if (!m.Started) { m.Type = type; m.Status = status; m.Started = true; }
        m.Message.Write(data);
        if ((status & 1) == 0) return;
        var msg = (m.Type, m.Status, m.Message.ToArray());
        m.Message = new MemoryStream();
        m.Started = false;
        if (msg.Type == 6) try { m.Running?.Cancel(); } catch (ObjectDisposedException) { }
        m.Queue.Writer.TryWrite(msg);
    }

    async Task Handle(Mux m, byte type, byte status, byte[] data)
    {
        switch (type)
        {
            case 0x12: await Send(m, Prelogin(data)); return;
            case 0x10: await Send(m, Login(data)); return;
            case 0x06:
                var w = new TdsWriter();
                w.Done(Tds.Done, Tds.Attn, 0, 0);
                w.Finish(Tds.Done);
                await Send(m, w.ToArray());
                return;
            case 0x01 or 0x03 or 0x0E when session != null:
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(stopping))
                {
                    m.Running = cts;
                    byte[] response;
                    try { response = await Request(type, status, data, cts.Token); }
                    catch (OperationCanceledException) { return; }
                    finally { m.Running = null; }
                    await Send(m, response);
                }
                return;
            default: throw new InvalidDataException($"TDS packet type {type} is not supported.");
        }
    }

    byte[] Prelogin(byte[] data)
    {
        byte mars = 0;
        for (int i = 0; i < data.Length && data[i] != 0xFF; i += 5)
            if (data[i] == 4) mars = data[BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 1))];
        // VERSION 16.0.1000, ENCRYPTION = NOT_SUP, INSTOPT, MARS as asked.
        byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { mars } };
        byte[] ids = { 0, 1, 2, 4 };
        var ms = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            ms.WriteByte(ids[i]);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte(0); ms.WriteByte((byte)options[i].Length);
            offset += options[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var o in options) ms.Write(o);
        return ms.ToArray();
    }

    byte[] Login(byte[] data)
    {
        var w = new TdsWriter();
        string Field(int at)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)), chars = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2));
            return Encoding.Unicode.GetString(data, offset, chars * 2);
        }
        // The password field is never read, so any password is accepted for a non-empty user name,
        // while SQL Server checks the password of a SQL login.
        string user = Field(40), database = Field(68);
        if (user.Length == 0)
        {
            w.Message(new SqlError(18456, "Login failed for user ''. The SQL Server stand-in accepts SQL logins only.", 14), StandInServer.Name);
            w.Done(Tds.Done, Tds.Error, 0, 0);
            w.Finish(Tds.Done);
            return w.ToArray();
        }
        int requested = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
        if (database.Length == 0) database = "master";
        session = new Session { Db = server.OpenDatabase(database), Spid = spid };
        w.EnvChange(1, database, "master");
        // Every session reports the same fixed collation, whatever the database was created with,
        // unlike SQL Server, where each database has its own collation.
        w.EnvChange(7, Tds.Collation, Array.Empty<byte>());
        w.LoginAck("Microsoft SQL Server");
        int size = requested <= 0 ? 4096 : Math.Clamp(requested, 512, 32767);
        w.EnvChange(4, size.ToString(), "4096");
        w.Done(Tds.Done, 0, 0, 0);
        w.Finish(Tds.Done);
        packetSize = size;
        return w.ToArray();
    }

    /// <summary>Runs a SQL batch, an RPC or a transaction manager request under the database lock.</summary>
    async Task<byte[]> Request(byte type, byte status, byte[] data, CancellationToken token)
    {
        var s = session!;
        var w = new TdsWriter();
        // Requests on one database run one at a time under its lock, whereas SQL Server runs the
        // requests of different sessions at the same time and isolates them with locking.
        await s.Db.Lock.WaitAsync(token);
        // A BEGIN TRANSACTION waits a while for another connection's transaction to end rather
        // than nest in it, so that the two roll back apart; plain writes never wait.
        for (var until = DateTime.UtcNow.AddSeconds(5); type == 0x0E && IsBegin(data) && s.Db.TransactionOwner is { } o && o != s && DateTime.UtcNow < until;)
        {
            s.Db.Lock.Release();
            await Task.Delay(10, token);
            await s.Db.Lock.WaitAsync(token);
        }
        try
        {
            // On a reset-connection flag, only the open transaction and NOCOUNT are reset here;
            // SQL Server's reset also drops the session's temporary tables and restores its other
            // SET options.
            if ((status & 0x18) != 0)
            {
                if ((status & 0x08) != 0 && s.TranCount > 0) s.Rollback(null);
                s.NoCount = false;
                w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
            }
            var ex = new Executor(s, w, StandInServer.Name, token);
            var r = new TdsReader(data);
            r.SkipAllHeaders();
            switch (type)
            {
                case 0x01:
                    ex.RunBatch(r.Unicode((data.Length - r.Pos) / 2), new Dictionary<string, Variable>());
                    w.Finish(Tds.Done);
                    break;
                case 0x03: Rpc(r, s, ex, w); break;
                default: TransactionRequest(r, s, w); break;
            }
            return w.ToArray();
        }
        finally { s.Db.Lock.Release(); }
    }

    static bool IsBegin(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        return r.U16() == 5;
    }

    static void Rpc(TdsReader r, Session s, Executor ex, TdsWriter w)
    {
        ex.DoneToken = Tds.DoneInProc;
        try
        {
            while (!r.AtEnd)
            {
                int nameLength = r.U16();
                // Of the procedure ids, only 10 (sp_executesql) is recognized; any other id gives
                // an empty name, whereas SQL Server also accepts ids such as those of sp_prepare,
                // sp_execute and the cursor procedures.
                string proc = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
                r.U16();
                var args = new List<(string Name, SqlType Type, object? Value)>();
                while (!r.AtEnd && r.Peek() is not (0xFF or 0xFE or 0x80))
                {
                    string name = r.BVarChar();
                    r.U8();
                    var (t, v) = r.TypedValue();
                    args.Add((name, t, v));
                }
                try
                {
                    if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        // SET options made inside sp_executesql end with it.
                        bool noCount = s.NoCount;
                        var vars = args.Skip(2).ToDictionary(a => a.Name.ToLowerInvariant(), a => new Variable(a.Type, a.Value));
                        bool ok = ex.RunBatch(args[0].Value as string ?? "", vars);
                        s.NoCount = noCount;
                        if (ok) w.ReturnStatus(0);
                        w.Done(Tds.DoneProc, ok ? (ushort)0 : Tds.Error, 0, 0);
                    }
                    else
                    {
                        int status = ex.CallProcedure(proc, args.Select(a => (a.Name.Length == 0 ? null : a.Name, a.Value)).ToList());
                        w.ReturnStatus(status);
                        w.Done(Tds.DoneProc, 0, 0, 0);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    ex.Fail(e);
                    w.Done(Tds.DoneProc, Tds.Error, 0, 0);
                }
                if (!r.AtEnd) r.U8();
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            ex.Fail(e);
            w.Done(Tds.DoneProc, Tds.Error, 0, 0);
        }
        w.Finish(Tds.DoneProc);
    }

    static void TransactionRequest(TdsReader r, Session s, TdsWriter w)
    {
        try
        {
            int kind = r.U16();
            switch (kind)
            {
                case 5: s.Begin(w); break;
                case 7 or 8:
                    if (kind == 7) s.Commit(w); else s.Rollback(w);
                    // The name after COMMIT or ROLLBACK is read and discarded, so a rollback
                    // always ends the whole transaction, while SQL Server rolls back only to the
                    // named savepoint.
                    r.BVarChar();
                    if (!r.AtEnd && (r.U8() & 1) != 0) s.Begin(w);
                    break;
                // A save-transaction request is accepted but sets no savepoint, unlike SQL Server,
                // which records one that a later rollback can return to.
                case 9: break;
                // Promote and the DTC requests fail here, while SQL Server carries them out.
                default: throw new SqlError(40000, "The SQL Server stand-in does not support distributed transactions.");
            }
            w.Done(Tds.Done, 0, 0, 0);
        }
        catch (Exception e)
        {
            w.Message(Executor.ToSqlError(e), StandInServer.Name);
            w.Done(Tds.Done, Tds.Error, 0, 0);
        }
        w.Finish(Tds.Done);
    }

    // ---- sending ----

    byte[] Smp(Mux m, byte flags, byte[]? body)
    {
        m.Advertised = m.Received + Window;
        var f = new byte[16 + (body?.Length ?? 0)];
        f[0] = 0x53; f[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(2), (ushort)m.Sid);
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(4), f.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(8), m.Sent);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(12), m.Advertised);
        body?.CopyTo(f, 16);
        return f;
    }

    async Task Write(byte[] frame)
    {
        await writeLock.WaitAsync();
        try { await net.WriteAsync(frame); }
        finally { writeLock.Release(); }
    }

    /// <summary>Sends a response in packets of the agreed size; under MARS within the client's SMP window.</summary>
    async Task Send(Mux m, byte[] payload)
    {
        int max = packetSize - 8;
        byte id = 1;
        for (int off = 0; ; off += max)
        {
            int n = Math.Min(max, payload.Length - off);
            bool last = off + n >= payload.Length;
            var p = new byte[8 + n];
            p[0] = 0x04; p[1] = last ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), (ushort)spid);
            p[6] = id++;
            payload.AsSpan(off, n).CopyTo(p.AsSpan(8));
            if (m.Sid < 0) await Write(p);
            else
            {
                while (m.Sent >= m.ClientWindow) await m.WindowOpened.WaitAsync(100, stopping);
                m.Sent++;
                await Write(Smp(m, Data, p));
            }
            if (last) return;
        }
    }
}
