-- Click buttons, type into fields, and read page content.
g.nav.navigateToUrl("https://example.com/search")
g.dom.enterText("input[name=q]", "talletix")
g.dom.click("button[type=submit]")
local heading = g.dom.extractContent("h1")
g.log("INFO", "Heading: " .. heading)
