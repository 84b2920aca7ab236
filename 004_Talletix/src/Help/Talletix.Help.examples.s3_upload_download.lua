-- Upload content, list objects, download, and generate presigned URLs.
local s3 = { endpoint = "http://127.0.0.1:9000", accessKey = g.secrets.getSecret("S3_KEY"), secretKey = g.secrets.getSecret("S3_SECRET") }
if not g.s3.bucketExists("reports", s3)[1] then g.s3.createBucket("reports", s3) end
g.s3.putObjectText("reports", "hello.txt", "Hello from Talletix", nil, s3)
for _, o in ipairs(g.s3.listObjects("reports", nil, nil, s3)[1]) do g.log("INFO", "Object: " .. o.key) end
g.log("INFO", g.s3.getObjectText("reports", "hello.txt", s3)[1])
g.log("INFO", g.s3.getPresignedUrl("reports", "hello.txt", 60, "GET", s3))
