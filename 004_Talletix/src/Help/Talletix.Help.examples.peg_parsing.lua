-- Extract structured data from messy text with a Lua pattern.
local text = "Order #123 - 2 x Lamp @ $20.00; Order #124 - 1 x Desk @ $150.50"
for id, qty, item, price in text:gmatch("Order #(%d+) %- (%d+) x (%w+) @ %$([%d%.]+)") do
  g.log("INFO", "order " .. id .. ": " .. qty .. " " .. item .. " at " .. price)
end
