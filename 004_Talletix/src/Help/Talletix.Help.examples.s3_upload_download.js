// Upload content, list objects, download, and generate presigned URLs.
const s3 = { endpoint: 'http://127.0.0.1:9000', accessKey: g.secrets.get('S3_KEY'), secretKey: g.secrets.get('S3_SECRET') };
if (!await g.s3.bucketExists(s3, 'reports')) await g.s3.createBucket(s3, 'reports');
await g.s3.putObjectText(s3, 'reports', 'hello.txt', 'Hello from Talletix');
const objects = await g.s3.listObjects(s3, 'reports');
g.log('INFO', 'Objects: ' + objects.map(o => o.key).join(', '));
g.log('INFO', await g.s3.getObjectText(s3, 'reports', 'hello.txt'));
g.log('INFO', await g.s3.getPresignedUrl(s3, 'reports', 'hello.txt', 3600));
