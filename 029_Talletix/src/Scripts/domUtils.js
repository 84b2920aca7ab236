// Talletix DOM utilities: element lookup by selector kind and stable paths back to an element.
// Injected before the recorder; window.__domUtils is defined once per document.
(function () {
  if (window.__domUtils) return;

  // Text selectors match the elements holding a text node that is (or contains) the selector.
  function findByText(text, exact) {
    const found = [];
    const walker = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
      const own = walker.currentNode.textContent.trim();
      const parent = walker.currentNode.parentElement;
      if (parent && (exact ? own === text : own.includes(text)) && !found.includes(parent)) found.push(parent);
    }
    return found;
  }

  const utils = {
    // kind: 'css' (default), 'xpath', 'text' (exact text) or 'text-contains'.
    findElements(selector, kind) {
      if (!selector) return [];
      switch ((kind || 'css').toLowerCase()) {
        case 'xpath': {
          const result = document.evaluate(selector, document, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null);
          const list = [];
          for (let i = 0; i < result.snapshotLength; i++) list.push(result.snapshotItem(i));
          return list;
        }
        case 'text': return findByText(selector, true);
        case 'text-contains': return findByText(selector, false);
        default: return Array.from(document.querySelectorAll(selector));
      }
    },

    findElement(selector, kind) {
      return utils.findElements(selector, kind)[0] || null;
    },

    // Absolute XPath with 1-based positions among same-tag siblings, e.g. /html[1]/body[1]/div[2].
    getXPath(el) {
      const parts = [];
      for (let n = el; n && n.nodeType === 1; n = n.parentElement) {
        let i = 1;
        for (let s = n.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === n.tagName) i++;
        parts.unshift(n.tagName.toLowerCase() + '[' + i + ']');
      }
      return '/' + parts.join('/');
    },

    // '#id' when the id is unique, else a path of nth-of-type steps from the nearest unique id or html.
    getCssSelector(el) {
      const parts = [];
      for (let n = el; n && n.nodeType === 1; n = n.parentElement) {
        if (n.id && document.querySelectorAll('#' + CSS.escape(n.id)).length === 1) {
          parts.unshift('#' + CSS.escape(n.id));
          return parts.join(' > ');
        }
        if (n === document.documentElement) { parts.unshift('html'); break; }
        let i = 1;
        for (let s = n.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === n.tagName) i++;
        parts.unshift(n.tagName.toLowerCase() + ':nth-of-type(' + i + ')');
      }
      return parts.join(' > ');
    },

    getText(el) {
      return ((el.innerText || el.value || el.getAttribute('aria-label') || '') + '').replace(/\s+/g, ' ').trim();
    },

    isVisible(el) {
      if (!el || !el.getClientRects || el.getClientRects().length === 0) return false;
      const style = getComputedStyle(el);
      return style.visibility !== 'hidden' && style.display !== 'none';
    },

    post(message) {
      if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(message));
    }
  };

  window.__domUtils = utils;
})();
