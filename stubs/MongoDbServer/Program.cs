// Stands in for a MongoDB server (mongod) for the integration tests: speaks the wire protocol
// (OP_QUERY handshake, OP_MSG) on 127.0.0.1 and answers only the commands MongoDB.Driver sends
// for the script service (hello, find, aggregate, insert, update, delete, count via aggregate,
// distinct, listDatabases, listCollections, createIndexes, drop), on in-memory data.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using Talletix.Stubs.MongoDb;

var port = args.Length > 0 ? int.Parse(args[0]) : 27017;
var store = new Store();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{port}");
var connectionId = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var id = Interlocked.Increment(ref connectionId);
    _ = Task.Run(() => Serve(client, id));
}

async Task Serve(TcpClient client, int id)
{
    using var _ = client;
    var stream = client.GetStream();
    var header = new byte[16];
    try
    {
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var length = BitConverter.ToInt32(header, 0);
            var requestId = BitConverter.ToInt32(header, 4);
            var opCode = BitConverter.ToInt32(header, 12);
            var body = new byte[length - 16];
            await stream.ReadExactlyAsync(body);
            byte[] reply = opCode switch
            {
                2004 => ReplyOpReply(requestId, Run(ParseOpQuery(body), id)),
                2013 => ReplyOpMsg(requestId, Run(ParseOpMsg(body), id)),
                _ => throw new InvalidDataException($"Unsupported opCode {opCode}")
            };
            // A reply is written for every request, even one whose flags set moreToCome, to which
            // mongod sends no reply.
            await stream.WriteAsync(reply);
        }
    }
    catch (EndOfStreamException) { }
    catch (IOException) { }
}

BsonDocument Run(BsonDocument command, int id)
{
    try
    {
        return store.Execute(command, id);
    }
    catch (Exception ex)
    {
        // Every failure is reported as code 2, BadValue, with the exception text, whereas mongod
        // gives each kind of error its own code and name.
        return new BsonDocument { { "ok", 0 }, { "errmsg", ex.Message }, { "code", 2 }, { "codeName", "BadValue" } };
    }
}

// OP_QUERY: flags, full collection name, skip, return, query document (the driver's handshake).
static BsonDocument ParseOpQuery(byte[] body)
{
    var offset = 4;
    while (body[offset] != 0) offset++;
    offset += 1 + 8;
    var query = Document(body, offset, out _);
    return query.Contains("$query") ? query["$query"].AsBsonDocument : query;
}

// OP_MSG: flags, then a kind-0 body section and kind-1 document sequences, which are added to
// the command under their identifier (documents, updates, deletes).
static BsonDocument ParseOpMsg(byte[] body)
{
    var flags = BitConverter.ToUInt32(body, 0);
    // Bit 0 marks a trailing CRC-32C checksum, which is cut off unchecked here, whereas mongod
    // verifies it.
    var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
    var offset = 4;
    BsonDocument command = new();
    var sequences = new List<(string Name, BsonArray Docs)>();
    while (offset < end)
    {
        var kind = body[offset++];
        if (kind == 0)
        {
            command = Document(body, offset, out var size);
            offset += size;
            continue;
        }
        var sectionEnd = offset + BitConverter.ToInt32(body, offset);
        var nameStart = offset + 4;
        var nameEnd = Array.IndexOf(body, (byte)0, nameStart);
        var name = System.Text.Encoding.UTF8.GetString(body, nameStart, nameEnd - nameStart);
        var docs = new BsonArray();
        for (offset = nameEnd + 1; offset < sectionEnd; offset += BitConverter.ToInt32(body, offset))
            docs.Add(Document(body, offset, out _));
        sequences.Add((name, docs));
    }
    foreach (var (name, docs) in sequences)
        command[name] = docs;
    return command;
}

static BsonDocument Document(byte[] buffer, int offset, out int size)
{
    size = BitConverter.ToInt32(buffer, offset);
    using var reader = new BsonBinaryReader(new MemoryStream(buffer, offset, size));
    return BsonSerializer.Deserialize<BsonDocument>(reader);
}

static byte[] ReplyOpMsg(int responseTo, BsonDocument document)
{
    var bson = document.ToBson();
    using var ms = new MemoryStream();
    using var w = new BinaryWriter(ms);
    w.Write(16 + 4 + 1 + bson.Length); w.Write(0); w.Write(responseTo); w.Write(2013);
    w.Write(0u); w.Write((byte)0); w.Write(bson);
    return ms.ToArray();
}

static byte[] ReplyOpReply(int responseTo, BsonDocument document)
{
    var bson = document.ToBson();
    using var ms = new MemoryStream();
    using var w = new BinaryWriter(ms);
    w.Write(16 + 20 + bson.Length); w.Write(0); w.Write(responseTo); w.Write(1);
    w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(bson);
    return ms.ToArray();
}
