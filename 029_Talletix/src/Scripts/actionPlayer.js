// Talletix action player: runs one action step in the page and reports {success, error, content}.
// Steps arrive as ActionStep JSON (an object or its JSON text). Wait steps poll the page and post
// {type:'waitProgress', stepId, condition, elapsed, timeout, found} while they wait. ForEach,
// RunScript and RunSequence run in the host, not here.
(function () {
  if (window.__actionPlayer) return;

  function findAll(selector, kind) {
    if (window.__domUtils) return window.__domUtils.findElements(selector, kind);
    if (!selector) return [];
    kind = (kind || 'css').toLowerCase();
    if (kind === 'xpath') {
      const r = document.evaluate(selector, document, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null);
      const list = [];
      for (let i = 0; i < r.snapshotLength; i++) list.push(r.snapshotItem(i));
      return list;
    }
    if (kind === 'text' || kind === 'text-contains') {
      const exact = kind === 'text';
      const found = [];
      const walker = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT);
      while (walker.nextNode()) {
        const el = walker.currentNode.parentElement;
        const t = walker.currentNode.textContent.trim();
        if (el && (exact ? t === selector : t.includes(selector)) && !found.includes(el)) found.push(el);
      }
      return found;
    }
    return Array.from(document.querySelectorAll(selector));
  }

  function xpathOf(el) {
    if (window.__domUtils) return window.__domUtils.getXPath(el);
    const parts = [];
    for (let n = el; n && n.nodeType === 1; n = n.parentElement) {
      let i = 1;
      for (let s = n.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === n.tagName) i++;
      parts.unshift(n.tagName.toLowerCase() + '[' + i + ']');
    }
    return '/' + parts.join('/');
  }

  function visible(el) {
    if (!el || el.getClientRects().length === 0) return false;
    const style = getComputedStyle(el);
    return style.visibility !== 'hidden' && style.display !== 'none';
  }

  function post(message) {
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(message));
  }

  const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));

  // Polls check() until it returns a truthy value or the step's timeout passes.
  async function waitFor(step, condition, check) {
    const timeout = step.timeoutMs > 0 ? step.timeoutMs : 5000;
    const interval = step.pollingIntervalMs > 0 ? step.pollingIntervalMs : 100;
    const started = Date.now();
    let lastReport = 0;
    for (;;) {
      const value = check();
      const elapsed = Date.now() - started;
      if (value || elapsed >= timeout || elapsed - lastReport >= 500) {
        post({ type: 'waitProgress', stepId: step.id, condition: condition, elapsed: elapsed, timeout: timeout, found: !!value });
        lastReport = elapsed;
      }
      if (value) return value;
      if (elapsed >= timeout) return null;
      await sleep(interval);
    }
  }

  async function element(step) {
    return waitFor(step, 'present', () => findAll(step.selector, step.selectorType)[0] || null);
  }

  function setValue(el, value) {
    const proto = el instanceof HTMLTextAreaElement ? HTMLTextAreaElement.prototype
      : el instanceof HTMLSelectElement ? HTMLSelectElement.prototype : HTMLInputElement.prototype;
    const setter = Object.getOwnPropertyDescriptor(proto, 'value');
    if (el.isContentEditable) el.innerText = value;
    else if (setter && setter.set) setter.set.call(el, value); // reaches frameworks that wrap .value
    else el.value = value;
    el.dispatchEvent(new Event('input', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
  }

  function pressKey(target, key) {
    const init = { key: key, code: key.length === 1 ? 'Key' + key.toUpperCase() : key, bubbles: true, cancelable: true };
    const down = target.dispatchEvent(new KeyboardEvent('keydown', init));
    target.dispatchEvent(new KeyboardEvent('keyup', init));
    // Enter in a form field submits its form, as a real key press would.
    if (down && key === 'Enter' && target.form && target.tagName.toLowerCase() === 'input') {
      if (target.form.requestSubmit) target.form.requestSubmit(); else target.form.submit();
    }
  }

  const fail = error => ({ success: false, error: error });
  const notFound = step => fail('Element not found: ' + step.selector);

  async function run(step) {
    switch (step.type) {
      case 'Click': {
        const el = await element(step);
        if (!el) return notFound(step);
        el.scrollIntoView({ block: 'center', inline: 'center' });
        el.click();
        return { success: true };
      }
      case 'EnterText': {
        const el = await element(step);
        if (!el) return notFound(step);
        el.focus();
        setValue(el, step.value || '');
        return { success: true };
      }
      case 'PressKey': {
        let target = document.activeElement || document.body;
        if (step.selector) {
          const el = await element(step);
          if (!el) return notFound(step);
          el.focus();
          target = el;
        }
        pressKey(target, step.key || step.value || 'Enter');
        return { success: true };
      }
      case 'ExtractContent': {
        const el = await element(step);
        if (!el) return notFound(step);
        const content = (el.innerText || el.value || el.textContent || '').trim();
        return { success: true, content: content };
      }
      case 'ScrollTo': {
        const el = await element(step);
        if (!el) return notFound(step);
        el.scrollIntoView({ block: 'center', inline: 'center' });
        return { success: true };
      }
      case 'WaitForVisible': {
        const el = await waitFor(step, 'visible', () => findAll(step.selector, step.selectorType).find(visible));
        return el ? { success: true } : fail('Timed out waiting for ' + step.selector + ' to be visible');
      }
      case 'WaitForClickable': {
        const el = await waitFor(step, 'clickable', () => findAll(step.selector, step.selectorType).find(e => visible(e) && !e.disabled));
        return el ? { success: true } : fail('Timed out waiting for ' + step.selector + ' to be clickable');
      }
      case 'WaitForText': {
        const expected = step.expectedText || step.value || '';
        const el = await waitFor(step, 'text', () => findAll(step.selector, step.selectorType).find(e => (e.innerText || e.textContent || '').includes(expected)));
        return el ? { success: true, content: (el.innerText || el.textContent || '').trim() } : fail('Timed out waiting for text "' + expected + '"');
      }
      case 'WaitForElementCount': {
        const expected = step.expectedCount > 0 ? step.expectedCount : parseInt(step.value || '1', 10);
        const ok = await waitFor(step, 'count', () => findAll(step.selector, step.selectorType).length >= expected);
        return ok ? { success: true } : fail('Timed out waiting for ' + expected + ' elements matching ' + step.selector);
      }
      case 'WaitForNetworkIdle': {
        // Idle once no new resource entry has appeared for networkIdleMs.
        const quiet = step.networkIdleMs > 0 ? step.networkIdleMs : 500;
        let count = performance.getEntriesByType('resource').length;
        let changedAt = Date.now();
        const ok = await waitFor(step, 'networkIdle', () => {
          const now = performance.getEntriesByType('resource').length;
          if (now !== count) { count = now; changedAt = Date.now(); }
          return Date.now() - changedAt >= quiet;
        });
        return ok ? { success: true } : fail('Timed out waiting for the network to go idle');
      }
      case 'WaitForTime': {
        const ms = parseInt(step.value || '', 10);
        await sleep(ms > 0 ? ms : (step.timeoutMs > 0 ? step.timeoutMs : 1000));
        return { success: true };
      }
      default:
        return fail('Step type ' + step.type + ' is not run in the page');
    }
  }

  let highlighted = [];

  window.__actionPlayer = {
    async executeStep(stepOrJson) {
      try {
        const step = typeof stepOrJson === 'string' ? JSON.parse(stepOrJson) : stepOrJson;
        return await run(step);
      } catch (e) {
        return fail(e && e.message ? e.message : String(e));
      }
    },

    // JSON text of the XPaths of every element the selector matches, in document order.
    getElementXPaths(selector, kind) {
      try { return JSON.stringify(findAll(selector, kind).map(xpathOf)); }
      catch (e) { return '[]'; }
    },

    // Outlines the matched elements for a moment; returns how many there were.
    pulseHighlight(selector, kind) {
      window.__actionPlayer.clearHighlight();
      let elements = [];
      try { elements = findAll(selector, kind); } catch (e) { return 0; }
      highlighted = elements.map(el => ({ el: el, outline: el.style.outline }));
      elements.forEach(el => { el.style.outline = '3px solid rgba(255, 140, 0, 0.9)'; });
      setTimeout(() => window.__actionPlayer.clearHighlight(), 1500);
      return elements.length;
    },

    clearHighlight() {
      highlighted.forEach(h => { h.el.style.outline = h.outline; });
      highlighted = [];
    }
  };
})();
