-- Enqueue work items and process them with commit/release.
for n = 1, 3 do g.queue.enqueue("numbers", { n = n }) end
local item = g.queue.dequeue("numbers")
while item do
  local ok = pcall(function()
    g.log("INFO", "Square of " .. item.data.n .. " is " .. item.data.n * item.data.n)
  end)
  if ok then g.queue.commit(item.checkoutId) else g.queue.abort(item.checkoutId) end
  item = g.queue.dequeue("numbers")
end
