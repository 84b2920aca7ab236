-- Load hundreds of rows into PostgreSQL in milliseconds using COPY.
local conn = g.secrets.get("POSTGRES_URL")
g.postgres.execute(conn, "CREATE TABLE IF NOT EXISTS readings (id int, value float8)")
local rows = {}
for i = 0, 499 do rows[#rows + 1] = { i, math.random() } end
local copied = g.postgres.copyTo(conn, "readings", { "id", "value" }, rows)
g.log("INFO", "Copied " .. copied .. " rows")
