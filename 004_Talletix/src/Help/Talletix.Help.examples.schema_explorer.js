// Discover databases, schemas and tables in a PostgreSQL server.
const conn = g.secrets.get('POSTGRES_URL');
for (const db of await g.postgres.listDatabases(conn)) g.log('INFO', 'Database: ' + db);
for (const s of await g.postgres.listSchemas(conn)) g.log('INFO', 'Schema: ' + s);
const tables = await g.postgres.query(conn,
  "SELECT table_name, column_name, data_type FROM information_schema.columns WHERE table_schema = $1 ORDER BY 1, ordinal_position", ['public']);
for (const t of tables) g.log('INFO', t.table_name + '.' + t.column_name + ' ' + t.data_type);
