-- Discover databases, schemas and tables in a PostgreSQL server.
local conn = "main" -- the name of a PostgreSQL connection saved in Secrets
for _, db in ipairs(g.postgres.listDatabases(conn)[1]) do g.log("INFO", "Database: " .. db) end
for _, s in ipairs(g.postgres.listSchemas(conn)[1]) do g.log("INFO", "Schema: " .. s) end
local tables = g.postgres.query(conn,
  "SELECT table_name, column_name, data_type FROM information_schema.columns WHERE table_schema = $1 ORDER BY 1, ordinal_position", { "public" })[1]
for _, t in ipairs(tables) do g.log("INFO", t.table_name .. "." .. t.column_name .. " " .. t.data_type) end
