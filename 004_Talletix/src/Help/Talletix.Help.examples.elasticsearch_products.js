// Create a products index, add documents, retrieve one, and search with Query DSL.
const es = { url: 'http://127.0.0.1:9200' };
await g.elasticsearch.createIndex(es, 'products');
await g.elasticsearch.index(es, 'products', 'p1', { name: 'Desk lamp', price: 20 });
await g.elasticsearch.index(es, 'products', 'p2', { name: 'Floor lamp', price: 45 });
const one = await g.elasticsearch.get(es, 'products', 'p1');
g.log('INFO', 'Got ' + one.name);
const hits = await g.elasticsearch.search(es, 'products', { query: { match: { name: 'lamp' } } });
g.log('INFO', 'Matches: ' + hits.length);
