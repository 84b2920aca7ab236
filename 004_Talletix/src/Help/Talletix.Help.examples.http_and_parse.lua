-- Fetch external APIs, parse JSON responses, and POST data.
local r = g.http.makeHttpRequest({ url = "https://httpbin.org/json" })
if r.status ~= 200 then error("HTTP " .. r.status) end
local data = g.json.parse(r.body)
g.log("INFO", "Title: " .. data.slideshow.title)
local post = g.http.makeHttpRequest({
  url = "https://httpbin.org/post", method = "POST",
  headers = { ["Content-Type"] = "application/json" }, body = g.json.stringify({ hello = "world" })
})
g.log("INFO", "POST status: " .. post.status)
