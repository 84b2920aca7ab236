// Click buttons, type into fields, and read page content.
await g.nav.navigateToUrl('https://example.com/search');
await g.dom.enterText('input[name=q]', 'talletix');
await g.dom.click('button[type=submit]');
const heading = await g.dom.extractContent('h1');
g.log('INFO', 'Heading: ' + heading);
