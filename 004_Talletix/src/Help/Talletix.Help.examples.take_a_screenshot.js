// Capture the viewport or a specific element as a PNG.
await g.nav.navigateToUrl('https://example.com');
const page = await g.screenshot.screenshot();
const header = await g.screenshot.screenshotElement('h1');
g.log('INFO', 'Screenshots: ' + page.length + ' and ' + header.length + ' bytes (base64)');
