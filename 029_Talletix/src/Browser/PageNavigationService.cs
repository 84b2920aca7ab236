/*
 * Runs one script inside a WebView2 page that lists its headings, links, buttons and inputs, and
 * its forms with their fields, then turns the script's output into a NavigationResult. The script
 * goes through the DOM in document order and classifies each candidate. It drops hidden inputs and
 * elements that have no client rects. For each remaining element it records a landmark context, a
 * visibility verdict and a list of selectors, each with a live match count. ExtractAsync keeps no
 * state between calls, and callers in this program run it through their dispatcher.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Talletix.Browser;

/// <summary>
/// Lists a page's headings, links, buttons and inputs with selectors to reach each again, and its
/// forms, by running one script in the page.
/// </summary>
public sealed class PageNavigationService
{
    // Elements with no box (display:none, detached, zero size) are left out. Each element gets
    // an id selector when it has a unique-looking id, a name selector for named fields, a CSS path
    // of nth-of-type steps and an XPath, each with its match count.
    private const string ExtractScript = @"(function() {
  const LANDMARKS = ['nav', 'header', 'footer', 'main', 'article', 'aside'];
  function contextOf(el) {
    for (let n = el.parentElement; n; n = n.parentElement) {
      const tag = n.tagName.toLowerCase();
      if (LANDMARKS.includes(tag)) return tag;
      const role = n.getAttribute('role');
      if (role === 'navigation') return 'nav';
      if (role === 'banner') return 'header';
      if (role === 'contentinfo') return 'footer';
      if (role === 'main') return 'main';
    }
    return 'body';
  }
  function cssPath(el) {
    const parts = [];
    for (let n = el; n && n.nodeType === 1 && n !== document.documentElement; n = n.parentElement) {
      let i = 1;
      for (let s = n.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === n.tagName) i++;
      parts.unshift(n.tagName.toLowerCase() + ':nth-of-type(' + i + ')');
    }
    return 'html > ' + parts.join(' > ');
  }
  function xPath(el) {
    const parts = [];
    for (let n = el; n && n.nodeType === 1; n = n.parentElement) {
      let i = 1;
      for (let s = n.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === n.tagName) i++;
      parts.unshift(n.tagName.toLowerCase() + '[' + i + ']');
    }
    return '/' + parts.join('/');
  }
  function cssCount(sel) { try { return document.querySelectorAll(sel).length; } catch (e) { return 0; } }
  function xpathCount(xp) {
    try { return document.evaluate(xp, document, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null).snapshotLength; }
    catch (e) { return 0; }
  }
  function selectors(el) {
    const list = [];
    if (el.id) { const s = '#' + CSS.escape(el.id); list.push({ type: 'css', value: s, matchCount: cssCount(s) }); }
    const name = el.getAttribute('name');
    if (name) { const s = el.tagName.toLowerCase() + '[name=""' + name.replace(/""/g, '\\""') + '""]'; list.push({ type: 'css', value: s, matchCount: cssCount(s) }); }
    const path = cssPath(el);
    list.push({ type: 'css', value: path, matchCount: cssCount(path) });
    const xp = xPath(el);
    list.push({ type: 'xpath', value: xp, matchCount: xpathCount(xp) });
    return list;
  }
  function visibilityOf(el, rect) {
    const style = getComputedStyle(el);
    const offPage = rect.right + window.scrollX < 0 || rect.bottom + window.scrollY < 0;
    const faint = parseFloat(style.opacity) < 0.1 || parseFloat(style.fontSize) < 4;
    const tiny = rect.width < 2 || rect.height < 2;
    return offPage || faint || tiny ? 'suspicious' : 'visible';
  }
  function textOf(el) {
    const t = (el.innerText || el.value || el.getAttribute('aria-label') || el.getAttribute('placeholder') || el.getAttribute('title') || '');
    return t.replace(/\s+/g, ' ').trim();
  }
  function typeOf(el) {
    const tag = el.tagName.toLowerCase();
    if (/^h[1-6]$/.test(tag)) return 'Heading';
    if (tag === 'a') return 'Link';
    if (tag === 'button' || el.getAttribute('role') === 'button') return 'Button';
    if (tag === 'input') {
      const type = (el.type || 'text').toLowerCase();
      if (type === 'hidden') return null;
      return ['submit', 'button', 'reset', 'image'].includes(type) ? 'Button' : 'Input';
    }
    if (tag === 'textarea' || tag === 'select') return 'Input';
    return null;
  }
  const elements = [];
  document.querySelectorAll('h1,h2,h3,h4,h5,h6,a[href],button,[role=button],input,textarea,select').forEach(el => {
    const type = typeOf(el);
    if (!type) return;
    const rect = el.getBoundingClientRect();
    if (el.getClientRects().length === 0) return;
    const tag = el.tagName.toLowerCase();
    elements.push({
      type: type,
      text: textOf(el),
      href: tag === 'a' ? el.href : null,
      context: contextOf(el),
      visibility: visibilityOf(el, rect),
      headingLevel: type === 'Heading' ? parseInt(tag.substring(1), 10) : 0,
      alternateSelectors: selectors(el)
    });
  });
  const forms = Array.from(document.forms).map((form, i) => ({
    name: form.getAttribute('name') || form.id || form.getAttribute('action') || ('form ' + (i + 1)),
    fields: Array.from(form.elements)
      .filter(f => f.type !== 'hidden' && f.tagName.toLowerCase() !== 'fieldset')
      .map(f => {
        const label = (f.labels && f.labels.length ? f.labels[0].innerText : '') || f.getAttribute('aria-label') || f.getAttribute('placeholder') || f.getAttribute('name') || '';
        return { label: label.replace(/\s+/g, ' ').trim(), type: (f.type || f.tagName).toLowerCase() };
      })
  }));
  return JSON.stringify({ elements: elements, forms: forms });
})()";

    /// <summary>
    /// Paths are built from nth-of-type positions. For the second li in the first ul of body, the
    /// CSS path is html &gt; body:nth-of-type(1) &gt; ul:nth-of-type(1) &gt; li:nth-of-type(2), and
    /// the XPath is /html[1]/body[1]/ul[1]/li[2]. The head sibling does not raise body's index
    /// because its tag differs.
    /// </summary>
    public async Task<NavigationResult> ExtractAsync(CoreWebView2 webView, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only around the script call; once the script has been sent it
        // runs to its end in the page.
        cancellationToken.ThrowIfCancellationRequested();
        // The reply is the JSON text WebView2 makes from the script's value; a null value arrives
        // as the text null.
        var json = await webView.ExecuteScriptAsync(ExtractScript);
        // Checked again so that a caller who has stopped waiting gets no decoded result.
        cancellationToken.ThrowIfCancellationRequested();

        // The script returns a string, which ExecuteScriptAsync hands back JSON-encoded: decode it
        // to the string first, then to the result.
        var text = JsonConvert.DeserializeObject<string>(json);
        // A null or empty decoded string gives an empty result instead of a parse exception.
        if (string.IsNullOrEmpty(text))
            return new NavigationResult();
        // Newtonsoft matches property names without regard to case, so camelCase keys such as
        // alternateSelectors fill the PascalCase properties, and strings such as Heading parse
        // into ElementType by name. A JSON null becomes an empty result.
        return JsonConvert.DeserializeObject<NavigationResult>(text) ?? new NavigationResult();
    }
}
