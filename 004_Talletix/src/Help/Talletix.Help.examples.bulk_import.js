// Load hundreds of rows into PostgreSQL in milliseconds using COPY.
const conn = 'main'; // the name of a PostgreSQL connection saved in Secrets
await g.postgres.execute(conn, 'CREATE TABLE IF NOT EXISTS readings (id int, value float8)');
const rows = [];
for (let i = 0; i < 500; i++) rows.push([i, Math.random()]);
const [copied] = await g.postgres.copyFrom(conn, 'readings', ['id', 'value'], rows);
g.log('INFO', 'Copied ' + copied.rowsCopied + ' rows');
