// Create a products index, add documents, retrieve one, and search with Query DSL.
const es = 'http://127.0.0.1:9200';
await g.elasticsearch.createIndex(es, 'products');
await g.elasticsearch.index(es, 'products', { name: 'Desk lamp', price: 20 }, null, null, 'p1');
await g.elasticsearch.index(es, 'products', { name: 'Floor lamp', price: 45 }, null, null, 'p2');
const one = await g.elasticsearch.get(es, 'products', 'p1');
g.log('INFO', 'Got ' + one.name);
const hits = (await g.elasticsearch.search(es, 'products', null, null, { query: { match: { name: 'lamp' } } })).hits.hits;
g.log('INFO', 'Matches: ' + hits.length);
