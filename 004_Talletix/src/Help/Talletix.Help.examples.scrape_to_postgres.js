// Navigate to a page, extract data, and INSERT into PostgreSQL.
const conn = 'main'; // the name of a PostgreSQL connection saved in Secrets
await g.nav.navigateToUrl('https://example.com');
const title = await g.dom.extractContent('h1');
await g.postgres.execute(conn, 'CREATE TABLE IF NOT EXISTS pages (url text PRIMARY KEY, title text)');
await g.postgres.execute(conn, 'INSERT INTO pages (url, title) VALUES ($1, $2) ON CONFLICT (url) DO UPDATE SET title = $2',
  [await g.page.getUrl(), title]);
g.log('INFO', 'Saved: ' + title);
