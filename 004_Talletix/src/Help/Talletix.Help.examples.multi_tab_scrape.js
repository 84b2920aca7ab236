// Open multiple tabs, navigate each, and extract data.
const urls = ['https://example.com', 'https://example.org'];
const tabs = [];
for (const url of urls) {
  const tab = await g.tabs.newBrowserTab();
  await g.nav.navigateToUrl(url);
  tabs.push(tab);
}
for (const tab of tabs) {
  await g.tabs.setActiveBrowserTab(tab);
  g.log('INFO', (await g.page.getUrl()) + ': ' + await g.dom.extractContent('h1'));
  await g.tabs.closeTab(tab);
}
