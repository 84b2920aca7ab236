-- Log messages, read the current URL, and list open tabs.
g.log("INFO", "Hello from Talletix")
local url = g.page.getUrl()
g.log("INFO", "Current URL: " .. url)
local tabs = g.tabs.getTabs()
g.log("INFO", "Open tabs: " .. #tabs)
