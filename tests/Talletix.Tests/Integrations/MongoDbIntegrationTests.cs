/*
 * Runs the MongoDB script service's synchronous request API against a live server. The constructor
 * checks the server is reachable, then seeds a fresh collection with pen (5, north), ink (2,
 * south) and pad (8, north), which every test then reads or changes. The tests cover finding,
 * aggregation, bulk writes, the confirmation flags on whole-collection writes, upserts, and
 * connection strings without a database.
 */
using Microsoft.Extensions.DependencyInjection;
using Talletix.Scripting;
using Talletix.Scripting.Contracts;
using Xunit;

namespace Talletix.Tests.Integrations;

/// <summary>
/// Runs against the MongoDB stand-in through the synchronous request API that scripts use.
/// </summary>
public sealed class MongoDbIntegrationTests : IDisposable
{
    private readonly ServiceProvider _services = IntegrationServers.DesktopServices();
    /// <summary>
    /// The connection string names the database, which the last test shows is required.
    /// </summary>
    private readonly string _cs = IntegrationServers.MongoDb;
    /// <summary>
    /// Each test instance gets its own collection, so writes in one test never affect another.
    /// </summary>
    private readonly string _collection = IntegrationServers.Unique("orders_");
    private IMongodbScriptService Mongo => _services.GetRequiredService<IMongodbScriptService>();

    public MongoDbIntegrationTests()
    {
        // Host and port are read from the connection string as a URI, port 27017 here.
        IntegrationServers.Require("MongoDB", new Uri(_cs));
        // Seeds the three documents every test relies on.
        Mongo.InsertMany(new MongodbArrayWriteRequest
        {
            CollectionName = _collection,
            DocumentsJson = Mongo.SerializeDocumentArray(new object[]
            {
                new { item = "pen", qty = 5, region = "north" },
                new { item = "ink", qty = 2, region = "south" },
                new { item = "pad", qty = 8, region = "north" },
            })
        }, _cs);
    }

    public void Dispose() => _services.Dispose();

    [Fact]
    public void Find_FiltersSortsSkipsAndProjects()
    {
        // The filter qty >= 2 matches all three; sorting down gives pad 8, pen 5, ink 2, and
        // skipping 1 leaves pen then ink.
        var found = Mongo.Find(new MongodbQueryRequest
        {
            CollectionName = _collection,
            FilterJson = Mongo.SerializeDocument(new Dictionary<string, object> { ["qty"] = new Dictionary<string, object> { ["$gte"] = 2.0 } }, allowEmpty: true),
            SortJson = "{\"qty\":-1}",
            ProjectJson = "{\"_id\":0,\"item\":1}",
            Skip = 1,
        }, _cs);

        Assert.Equal(new[] { "pen", "ink" }, found.Cast<Dictionary<string, object?>>().Select(d => d["item"]));
        // The projection drops _id and keeps item, so each result holds exactly one key.
        Assert.All(found.Cast<Dictionary<string, object?>>(), d => Assert.Single(d));
    }

    [Fact]
    public void Aggregate_GroupsWithoutAnIdAddedByTheService()
    {
        // North keeps pen and pad; the group has no _id, so all of them form one group.
        var groups = Mongo.Aggregate(new MongodbAggregateRequest
        {
            CollectionName = _collection,
            Pipeline = "[{\"$match\":{\"region\":\"north\"}},{\"$group\":{\"total\":{\"$sum\":\"$qty\"},\"n\":{\"$sum\":1}}}]"
        }, _cs);

        var group = Assert.IsType<Dictionary<string, object?>>(Assert.Single(groups));
        // The service adds no _id of its own, so the group's _id comes back null.
        Assert.Null(group["_id"]);
        // 5 + 8 = 13 over 2 documents; these sums come back as int, unlike the bulk counts below,
        // which are doubles.
        Assert.Equal(13, group["total"]);
        Assert.Equal(2, group["n"]);
    }

    [Fact]
    public void BulkWrite_AppliesEveryKindAndCountsThem()
    {
        // Inserts cap, raises qty on the two north documents and deletes ink.
        var result = Mongo.BulkWrite(new MongodbBulkWriteRequest
        {
            CollectionName = _collection,
            RequestsJson = Mongo.SerializeBulkWriteRequests(new object[]
            {
                new { type = "insertOne", document = new { item = "cap", qty = 1 } },
                new { type = "updateMany", filter = new { region = "north" }, update = new Dictionary<string, object> { ["$inc"] = new { qty = 1 } } },
                new { type = "deleteOne", filter = new { item = "ink" } },
            })
        }, _cs);

        Assert.Equal(1.0, result["insertedCount"]);
        // Pen and pad match and both change, so 2 and 2.
        Assert.Equal(2.0, result["matchedCount"]);
        Assert.Equal(2.0, result["modifiedCount"]);
        Assert.Equal(1.0, result["deletedCount"]);
        // Three seeded, plus one inserted, minus one deleted, leaves 3.
        Assert.Equal(3.0, Mongo.CountDocuments(new MongodbCountRequest { CollectionName = _collection }, _cs));
    }

    [Fact]
    public void WholeCollectionWrites_NeedTheirConfirmationFlag()
    {
        // An empty filter on DeleteMany, no filter on UpdateMany and a drop without its flag are
        // each refused.
        Assert.Throws<InvalidOperationException>(() => Mongo.DeleteMany(new MongodbDeleteRequest { CollectionName = _collection, FilterJson = "{}" }, _cs));
        Assert.Throws<InvalidOperationException>(() => Mongo.UpdateMany(new MongodbUpdateRequest { CollectionName = _collection, UpdateJson = "{\"$set\":{\"x\":1}}" }, _cs));
        Assert.Throws<InvalidOperationException>(() => Mongo.DropCollection(new MongodbDropCollectionRequest { CollectionName = _collection }, _cs));
        // Nothing was changed by the refused calls.
        Assert.Equal(3.0, Mongo.CountDocuments(new MongodbCountRequest { CollectionName = _collection }, _cs));

        // With AllowAll and no filter, all three seeded documents are deleted.
        Assert.Equal(3.0, Mongo.DeleteMany(new MongodbDeleteRequest { CollectionName = _collection, AllowAll = true }, _cs)["deletedCount"]);
    }

    [Fact]
    public void UpdateOne_WithUpsertInsertsTheFilteredDocument_AndFindOneCanRequireAMatch()
    {
        // No document matches, so the upsert inserts one built from the filter plus the $set: mug
        // with qty 4.
        Mongo.UpdateOne(new MongodbUpdateRequest { CollectionName = _collection, FilterJson = "{\"item\":\"mug\"}", UpdateJson = "{\"$set\":{\"qty\":4}}", Upsert = true }, _cs);

        var mug = Mongo.FindOne(new MongodbQueryRequest { CollectionName = _collection, FilterJson = "{\"item\":\"mug\"}" }, _cs);
        // The value 4 set by the upsert reads back as int.
        Assert.Equal(4, mug!["qty"]);
        Assert.Null(Mongo.FindOne(new MongodbQueryRequest { CollectionName = _collection, FilterJson = "{\"item\":\"none\"}" }, _cs));
        // ThrowWhenNotFound turns the null result into KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => Mongo.FindOne(new MongodbQueryRequest { CollectionName = _collection, FilterJson = "{\"item\":\"none\"}", ThrowWhenNotFound = true }, _cs));
    }

    [Fact]
    public void ConnectionStringWithoutDatabase_IsRefused()
    {
        // A connection string with no database path is refused as an argument.
        Assert.Throws<ArgumentException>(() => Mongo.Find(new MongodbQueryRequest { CollectionName = _collection }, "mongodb://127.0.0.1:27017"));
    }
}
