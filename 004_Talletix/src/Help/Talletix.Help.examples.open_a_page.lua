-- Navigate to a URL and wait for the page to load.
g.tabs.newBrowserTab()
g.nav.navigateToUrl("https://example.com")
g.log("INFO", "Loaded " .. g.page.getUrl())
