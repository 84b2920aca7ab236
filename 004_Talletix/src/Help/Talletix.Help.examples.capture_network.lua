-- Monitor HTTP requests made by the browser during navigation.
g.network.enable()
g.nav.navigateToUrl("https://example.com")
g.network.disable()
local requests = g.network.search()
for _, r in ipairs(requests) do g.log("INFO", r.method .. " " .. r.responseStatusCode .. " " .. r.url) end
