-- Create a products index, add documents, retrieve one, and search with Query DSL.
local es = { url = "http://127.0.0.1:9200" }
g.elasticsearch.createIndex(es, "products")
g.elasticsearch.index(es, "products", "p1", { name = "Desk lamp", price = 20 })
g.elasticsearch.index(es, "products", "p2", { name = "Floor lamp", price = 45 })
local one = g.elasticsearch.get(es, "products", "p1")
g.log("INFO", "Got " .. one.name)
local hits = g.elasticsearch.search(es, "products", { query = { match = { name = "lamp" } } })
g.log("INFO", "Matches: " .. #hits)
