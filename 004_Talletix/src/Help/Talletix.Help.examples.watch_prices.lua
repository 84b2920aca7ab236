-- Trigger script for a DOM-change event (see events.json): runs when the watched element changes.
local change = args
local price = tonumber((tostring(change.text):gsub("[^0-9.]", "")))
local last = g.store.get("prices", change.url)
if not last or last.price ~= price then
  g.store.put("prices", change.url, { price = price, at = os.date("!%Y-%m-%dT%H:%M:%SZ") })
  g.log("INFO", "Price now " .. price .. (last and (" (was " .. last.price .. ")") or ""))
end
