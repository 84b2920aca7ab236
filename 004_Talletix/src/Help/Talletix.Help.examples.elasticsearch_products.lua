-- Create a products index, add documents, retrieve one, and search with Query DSL.
local es = "http://127.0.0.1:9200"
g.elasticsearch.createIndex(es, "products")
g.elasticsearch.index(es, "products", { name = "Desk lamp", price = 20 }, nil, nil, "p1")
g.elasticsearch.index(es, "products", { name = "Floor lamp", price = 45 }, nil, nil, "p2")
local one = g.elasticsearch.get(es, "products", "p1")
g.log("INFO", "Got " .. one.name)
local hits = g.elasticsearch.search(es, "products", nil, nil, { query = { match = { name = "lamp" } } }).hits.hits
g.log("INFO", "Matches: " .. #hits)
