-- Capture the viewport or a specific element as a PNG.
g.nav.navigateToUrl("https://example.com")
local page = g.page.screenshot()
local header = g.page.screenshot({ selector = "h1" })
g.log("INFO", "Screenshots: " .. #page .. " and " .. #header .. " bytes (base64)")
