// Insert, find, update, and delete MongoDB documents in one script.
const conn = 'main'; // the name of a MongoDB connection saved in Secrets; its connection string names the database
await g.mongodb.insertOne(conn, 'products', { sku: 'A1', name: 'Lamp', price: 20 });
const [found] = await g.mongodb.find(conn, 'products', { sku: 'A1' });
g.log('INFO', 'Found ' + found.length);
await g.mongodb.updateOne(conn, 'products', { sku: 'A1' }, { $set: { price: 25 } });
await g.mongodb.deleteOne(conn, 'products', { sku: 'A1' });
