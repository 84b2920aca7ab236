-- Load hundreds of rows into PostgreSQL in milliseconds using COPY.
local conn = "main" -- the name of a PostgreSQL connection saved in Secrets
g.postgres.execute(conn, "CREATE TABLE IF NOT EXISTS readings (id int, value float8)")
local rows = {}
for i = 0, 499 do rows[#rows + 1] = { i, math.random() } end
local copied = g.postgres.copyFrom(conn, "readings", { "id", "value" }, rows)[1]
g.log("INFO", "Copied " .. copied.rowsCopied .. " rows")
