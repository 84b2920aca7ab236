-- Capture the viewport or a specific element as a PNG.
g.nav.navigateToUrl("https://example.com")
local page = g.screenshot.screenshot()
local header = g.screenshot.screenshotElement("h1")
g.log("INFO", "Screenshots: " .. #page .. " and " .. #header .. " bytes (base64)")
