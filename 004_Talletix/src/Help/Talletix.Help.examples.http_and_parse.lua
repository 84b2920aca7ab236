-- Fetch external APIs, parse JSON responses, and POST data.
local r = g.http.makeHttpRequest({ url = "https://httpbin.org/json" })
if r.status ~= 200 then error("HTTP " .. r.status) end
-- The slideshow's title is the last "title" in the body.
local title = r.body:match('.*"title"%s*:%s*"([^"]*)"')
g.log("INFO", "Title: " .. title)
local post = g.http.makeHttpRequest({
  url = "https://httpbin.org/post", method = "POST",
  headers = { ["Content-Type"] = "application/json" }, body = '{"hello": "world"}'
})
g.log("INFO", "POST status: " .. post.status)
