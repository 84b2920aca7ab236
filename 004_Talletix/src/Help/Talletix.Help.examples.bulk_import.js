// Load hundreds of rows into PostgreSQL in milliseconds using COPY.
const conn = g.secrets.get('POSTGRES_URL');
await g.postgres.execute(conn, 'CREATE TABLE IF NOT EXISTS readings (id int, value float8)');
const rows = [];
for (let i = 0; i < 500; i++) rows.push([i, Math.random()]);
const copied = await g.postgres.copyTo(conn, 'readings', ['id', 'value'], rows);
g.log('INFO', 'Copied ' + copied + ' rows');
