-- Monitor HTTP requests made by the browser during navigation.
g.network.startCapture()
g.nav.navigateToUrl("https://example.com")
local requests = g.network.stopCapture()
for _, r in ipairs(requests) do g.log("INFO", r.method .. " " .. r.status .. " " .. r.url) end
