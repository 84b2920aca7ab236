// Extract structured data from messy text with a regular expression.
const text = 'Order #123 - 2 x Lamp @ $20.00; Order #124 - 1 x Desk @ $150.50';
const re = /Order #(\d+) - (\d+) x (\w+) @ \$([\d.]+)/g;
for (const m of text.matchAll(re)) {
  g.log('INFO', `order ${m[1]}: ${m[2]} ${m[3]} at ${m[4]}`);
}
