// Discover databases, schemas and tables in a PostgreSQL server.
const conn = 'main'; // the name of a PostgreSQL connection saved in Secrets
for (const db of (await g.postgres.listDatabases(conn))[0]) g.log('INFO', 'Database: ' + db);
for (const s of (await g.postgres.listSchemas(conn))[0]) g.log('INFO', 'Schema: ' + s);
const [tables] = await g.postgres.query(conn,
  "SELECT table_name, column_name, data_type FROM information_schema.columns WHERE table_schema = $1 ORDER BY 1, ordinal_position", ['public']);
for (const t of tables) g.log('INFO', t.table_name + '.' + t.column_name + ' ' + t.data_type);
