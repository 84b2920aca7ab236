// Log messages, read the current URL, and list open tabs.
g.log('INFO', 'Hello from Talletix');
const url = await g.page.getUrl();
g.log('INFO', 'Current URL: ' + url);
const tabs = await g.tabs.getTabs();
g.log('INFO', 'Open tabs: ' + tabs.length);
