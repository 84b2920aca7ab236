-- Click, type, extract content, count elements, and run page scripts.
g.nav.navigateToUrl("https://example.com")
local links = g.dom.countElements("a")
g.log("INFO", "Links on page: " .. links)
g.log("INFO", "First paragraph: " .. g.dom.extractContent("p"))
g.log("INFO", "Viewport width: " .. g.page.executeJS("window.innerWidth"))
if links > 0 then g.dom.click("a") end
