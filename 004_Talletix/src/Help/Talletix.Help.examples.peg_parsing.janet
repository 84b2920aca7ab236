# Extract structured data from messy text with a PEG grammar.
(def text "Order #123 - 2 x Lamp @ $20.00; Order #124 - 1 x Desk @ $150.50")
(def order
  ~{:num (<- :d+)
    :price (<- (some (set "0123456789.")))
    :order (group (* "Order #" :num " - " :num " x " (<- :w+) " @ $" :price))
    :main (some (+ :order 1))})
(each [id qty item price] (peg/match order text)
  (g/log "INFO" (string "order " id ": " qty " " item " at " price)))
