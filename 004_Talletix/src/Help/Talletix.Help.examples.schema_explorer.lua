-- Discover databases, schemas and tables in a PostgreSQL server.
local conn = g.secrets.get("POSTGRES_URL")
for _, db in ipairs(g.postgres.listDatabases(conn)) do g.log("INFO", "Database: " .. db) end
for _, s in ipairs(g.postgres.listSchemas(conn)) do g.log("INFO", "Schema: " .. s) end
local tables = g.postgres.query(conn,
  "SELECT table_name, column_name, data_type FROM information_schema.columns WHERE table_schema = $1 ORDER BY 1, ordinal_position", { "public" })
for _, t in ipairs(tables) do g.log("INFO", t.table_name .. "." .. t.column_name .. " " .. t.data_type) end
