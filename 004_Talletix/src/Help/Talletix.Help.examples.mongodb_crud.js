// Insert, find, update, and delete MongoDB documents in one script.
const conn = g.secrets.get('MONGODB_URL');
await g.mongodb.insertOne(conn, 'shop', 'products', { sku: 'A1', name: 'Lamp', price: 20 });
const found = await g.mongodb.find(conn, 'shop', 'products', { sku: 'A1' });
g.log('INFO', 'Found ' + found.length);
await g.mongodb.updateOne(conn, 'shop', 'products', { sku: 'A1' }, { $set: { price: 25 } });
await g.mongodb.deleteOne(conn, 'shop', 'products', { sku: 'A1' });
