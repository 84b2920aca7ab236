-- Extract data from pages, save to the store, and index for search.
local urls = { "https://example.com/a", "https://example.com/b" }
for _, url in ipairs(urls) do
  g.nav.navigateToUrl(url)
  local title = g.dom.extractContent("h1")
  local body = g.dom.extractContent("main")
  g.store.put("articles", url, { url = url, title = title, body = body })
  g.search.index({ _collection = "articles", _key = url, url = url, title = title, body = body })
end
g.log("INFO", "Stored and indexed " .. #urls .. " articles")
