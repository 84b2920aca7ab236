-- Send prompts to a local LLM and use it to analyze page content.
g.nav.navigateToUrl("https://example.com")
local text = g.dom.extractContent("body")
local summary = g.llm.promptLocalLlm("Summarise this page in one sentence:\n" .. text)
g.log("INFO", summary)
