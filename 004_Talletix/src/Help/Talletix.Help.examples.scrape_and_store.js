// Extract data from pages, save to the store, and index for search.
const urls = ['https://example.com/a', 'https://example.com/b'];
for (const url of urls) {
  await g.nav.navigateToUrl(url);
  const title = await g.dom.extractContent('h1');
  const body = await g.dom.extractContent('main');
  g.store.put('articles', url, { url, title, body });
  g.search.index({ _collection: 'articles', _key: url, url, title, body });
}
g.log('INFO', 'Stored and indexed ' + urls.length + ' articles');
