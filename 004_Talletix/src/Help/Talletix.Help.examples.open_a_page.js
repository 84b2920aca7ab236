// Navigate to a URL and wait for the page to load.
await g.tabs.newBrowserTab();
await g.nav.navigateToUrl('https://example.com');
g.log('INFO', 'Loaded ' + await g.page.getUrl());
