-- Insert, find, update, and delete MongoDB documents in one script.
local conn = "main" -- the name of a MongoDB connection saved in Secrets; its connection string names the database
g.mongodb.insertOne(conn, "products", { sku = "A1", name = "Lamp", price = 20 })
local found = g.mongodb.find(conn, "products", { sku = "A1" })[1]
g.log("INFO", "Found " .. #found)
g.mongodb.updateOne(conn, "products", { sku = "A1" }, { ["$set"] = { price = 25 } })
g.mongodb.deleteOne(conn, "products", { sku = "A1" })
