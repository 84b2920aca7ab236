-- Navigate to a page, extract data, and INSERT into PostgreSQL.
local conn = "main" -- the name of a PostgreSQL connection saved in Secrets
g.nav.navigateToUrl("https://example.com")
local title = g.dom.extractContent("h1")
g.postgres.execute(conn, "CREATE TABLE IF NOT EXISTS pages (url text PRIMARY KEY, title text)")
g.postgres.execute(conn, "INSERT INTO pages (url, title) VALUES ($1, $2) ON CONFLICT (url) DO UPDATE SET title = $2",
  { g.page.getUrl(), title })
g.log("INFO", "Saved: " .. title)
