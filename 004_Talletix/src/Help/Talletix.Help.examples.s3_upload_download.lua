-- Upload content, list objects, download, and generate presigned URLs.
local s3 = { endpoint = "http://127.0.0.1:9000", accessKey = g.secrets.get("S3_KEY"), secretKey = g.secrets.get("S3_SECRET") }
if not g.s3.bucketExists(s3, "reports") then g.s3.createBucket(s3, "reports") end
g.s3.putObjectText(s3, "reports", "hello.txt", "Hello from Talletix")
for _, o in ipairs(g.s3.listObjects(s3, "reports")) do g.log("INFO", "Object: " .. o.key) end
g.log("INFO", g.s3.getObjectText(s3, "reports", "hello.txt"))
g.log("INFO", g.s3.getPresignedUrl(s3, "reports", "hello.txt", 3600))
