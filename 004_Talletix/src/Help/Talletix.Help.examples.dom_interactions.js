// Click, type, extract content, count elements, and run page scripts.
await g.nav.navigateToUrl('https://example.com');
const links = await g.dom.countElements('a');
g.log('INFO', 'Links on page: ' + links);
const text = await g.dom.extractContent('p');
g.log('INFO', 'First paragraph: ' + text);
const width = await g.page.executeJS('window.innerWidth');
g.log('INFO', 'Viewport width: ' + width);
if (links > 0) await g.dom.click('a');
