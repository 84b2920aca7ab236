-- Persist JSON documents in the workspace store and read them back.
g.store.put("notes", "first", { text = "Remember the milk", at = os.date("!%Y-%m-%dT%H:%M:%SZ") })
local note = g.store.get("notes", "first")
g.log("INFO", "Stored: " .. note.text)
g.log("INFO", "Notes in store: " .. g.store.count("notes"))
