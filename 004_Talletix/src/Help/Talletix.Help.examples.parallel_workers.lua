-- Worker script: started by queue workers for each item, in its own tab.
local ctx = g.worker.getContext()
local url = ctx.item.data.url
g.nav.navigateToUrl(url)
local title = g.dom.extractContent("title")
g.store.put("pages", url, { title = title })
g.log("INFO", "[" .. ctx.tabId .. "] " .. url .. " -> " .. title)
g.queue.commit(ctx.item.id)
