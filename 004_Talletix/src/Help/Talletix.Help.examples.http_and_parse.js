// Fetch external APIs, parse JSON responses, and POST data.
const r = await g.http.makeHttpRequest({ url: 'https://httpbin.org/json' });
if (r.status !== 200) throw new Error('HTTP ' + r.status);
const data = JSON.parse(r.body);
g.log('INFO', 'Title: ' + data.slideshow.title);
const post = await g.http.makeHttpRequest({
  url: 'https://httpbin.org/post', method: 'POST',
  headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ hello: 'world' })
});
g.log('INFO', 'POST status: ' + post.status);
