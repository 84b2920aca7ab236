// Monitor HTTP requests made by the browser during navigation.
g.network.enable();
await g.nav.navigateToUrl('https://example.com');
g.network.disable();
const requests = g.network.search();
for (const r of requests) g.log('INFO', r.method + ' ' + r.responseStatusCode + ' ' + r.url);
