// Worker script: started by queue workers for each item, in its own tab.
const ctx = g.worker.getContext();
const url = ctx.item.data.url;
await g.nav.navigateToUrl(url);
const title = await g.dom.extractContent('title');
g.store.put('pages', url, { title });
g.log('INFO', '[' + ctx.tabId + '] ' + url + ' -> ' + title);
g.queue.commit(ctx.item.id);
