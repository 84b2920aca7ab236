-- Trigger script for a DOM-change event (see events.json): runs when the watched element changes.
local change = g.trigger.getContext()
local price = tonumber((tostring(change.newValue):gsub("[^0-9.]", "")))
local last = g.store.get("prices", change.selector)
if not last or last.price ~= price then
  g.store.put("prices", change.selector, { price = price, at = os.date("!%Y-%m-%dT%H:%M:%SZ") })
  g.log("INFO", "Price now " .. price .. (last and (" (was " .. last.price .. ")") or ""))
end
