// Monitor HTTP requests made by the browser during navigation.
g.network.startCapture();
await g.nav.navigateToUrl('https://example.com');
const requests = g.network.stopCapture();
for (const r of requests) g.log('INFO', r.method + ' ' + r.status + ' ' + r.url);
