// Upload content, list objects, download, and generate presigned URLs.
const s3 = { endpoint: 'http://127.0.0.1:9000', accessKey: g.secrets.getSecret('S3_KEY'), secretKey: g.secrets.getSecret('S3_SECRET') };
if (!(await g.s3.bucketExists('reports', s3))[0]) await g.s3.createBucket('reports', s3);
await g.s3.putObjectText('reports', 'hello.txt', 'Hello from Talletix', null, s3);
const [objects] = await g.s3.listObjects('reports', null, null, s3);
g.log('INFO', 'Objects: ' + objects.map(o => o.key).join(', '));
g.log('INFO', (await g.s3.getObjectText('reports', 'hello.txt', s3))[0]);
g.log('INFO', await g.s3.getPresignedUrl('reports', 'hello.txt', 60, 'GET', s3));
