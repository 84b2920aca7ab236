// Enqueue work items and process them with commit/release.
for (const n of [1, 2, 3]) g.queue.enqueue('numbers', { n });
let item;
while ((item = g.queue.dequeue('numbers')) !== null) {
  try {
    g.log('INFO', 'Square of ' + item.data.n + ' is ' + item.data.n * item.data.n);
    g.queue.commit(item.checkoutId);
  } catch (e) {
    g.queue.abort(item.checkoutId);
  }
}
