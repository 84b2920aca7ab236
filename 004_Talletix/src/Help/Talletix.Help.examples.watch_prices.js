// Trigger script for a DOM-change event (see events.json): runs when the watched element changes.
const change = g.trigger.getContext();
const price = parseFloat(String(change.newValue).replace(/[^0-9.]/g, ''));
const last = g.store.get('prices', change.selector);
if (!last || last.price !== price) {
  g.store.put('prices', change.selector, { price, at: new Date().toISOString() });
  g.log('INFO', 'Price now ' + price + (last ? ' (was ' + last.price + ')' : ''));
}
