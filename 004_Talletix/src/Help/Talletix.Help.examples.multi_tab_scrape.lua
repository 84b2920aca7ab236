-- Open multiple tabs, navigate each, and extract data.
local urls = { "https://example.com", "https://example.org" }
local tabs = {}
for _, url in ipairs(urls) do
  local tab = g.tabs.newBrowserTab()
  g.nav.navigateToUrl(url)
  tabs[#tabs + 1] = tab
end
for _, tab in ipairs(tabs) do
  g.tabs.setActiveBrowserTab(tab)
  g.log("INFO", g.page.getUrl() .. ": " .. g.dom.extractContent("h1"))
  g.tabs.closeTab(tab)
end
