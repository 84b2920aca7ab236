// Send prompts to a local LLM and use it to analyze page content.
await g.nav.navigateToUrl('https://example.com');
const text = await g.dom.extractContent('body');
const summary = await g.llm.promptLocalLlm('Summarise this page in one sentence:\n' + text);
g.log('INFO', summary);
