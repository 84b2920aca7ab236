// Trigger script for a DOM-change event (see events.json): runs when the watched element changes.
const change = args;
const price = parseFloat(String(change.text).replace(/[^0-9.]/g, ''));
const last = g.store.get('prices', change.url);
if (!last || last.price !== price) {
  g.store.put('prices', change.url, { price, at: new Date().toISOString() });
  g.log('INFO', 'Price now ' + price + (last ? ' (was ' + last.price + ')' : ''));
}
