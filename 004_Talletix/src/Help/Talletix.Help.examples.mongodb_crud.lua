-- Insert, find, update, and delete MongoDB documents in one script.
local conn = g.secrets.get("MONGODB_URL")
g.mongodb.insertOne(conn, "shop", "products", { sku = "A1", name = "Lamp", price = 20 })
local found = g.mongodb.find(conn, "shop", "products", { sku = "A1" })
g.log("INFO", "Found " .. #found)
g.mongodb.updateOne(conn, "shop", "products", { sku = "A1" }, { ["$set"] = { price = 25 } })
g.mongodb.deleteOne(conn, "shop", "products", { sku = "A1" })
