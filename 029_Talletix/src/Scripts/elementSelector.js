// Talletix element selector: picker mode and the current selection.
// enablePickerMode()/disablePickerMode() toggle picking; a picked element is posted as
// {type:'pickerSelection', xpath, cssSelector, tagName, id, classes, text, hasParent} and becomes the
// selection (Ctrl/Shift-click adds to it). getSelectionInfo() returns the selection as JSON text
// {xpaths, count, hasParent, previewText}; getPreviewText() returns its HTML.
(function () {
  if (window.enablePickerMode) return;

  const HOVER = 'inset 0 0 0 2px rgba(0, 120, 215, 0.8)';
  const PICKED = 'inset 0 0 0 3px rgba(220, 60, 0, 0.9)';
  let hovered = null;
  let selection = [];

  window.pickerModeEnabled = false;
  window.pickerCurrentElement = null;

  function xpathOf(el) {
    const parts = [];
    for (let n = el; n && n.nodeType === 1; n = n.parentElement) {
      let i = 1;
      for (let s = n.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === n.tagName) i++;
      parts.unshift(n.tagName.toLowerCase() + '[' + i + ']');
    }
    return '/' + parts.join('/');
  }

  function cssOf(el) {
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
  }

  function post(message) {
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(message));
  }

  function hasParent(el) {
    return !!(el && el.parentElement && el.parentElement !== document.documentElement && el.parentElement !== document.body);
  }

  window.clearHoverState = function () {
    if (hovered && hovered !== window.pickerCurrentElement && !selection.includes(hovered)) hovered.style.boxShadow = '';
    hovered = null;
  };

  function mark() {
    selection.forEach(el => { el.style.boxShadow = PICKED; });
  }

  function pick(el, add) {
    window.clearHoverState();
    if (!add) window.clearSelection();
    if (!selection.includes(el)) selection.push(el);
    window.pickerCurrentElement = el;
    mark();
    post({
      type: 'pickerSelection',
      xpath: xpathOf(el),
      cssSelector: cssOf(el),
      tagName: el.tagName.toLowerCase(),
      id: el.id || '',
      classes: typeof el.className === 'string' ? el.className : '',
      text: (el.innerText || el.textContent || '').replace(/\s+/g, ' ').trim().substring(0, 200),
      hasParent: hasParent(el)
    });
  }

  function onOver(e) {
    if (!window.pickerModeEnabled || !(e.target instanceof Element)) return;
    window.clearHoverState();
    hovered = e.target;
    if (!selection.includes(hovered)) hovered.style.boxShadow = HOVER;
  }

  function onClick(e) {
    if (!window.pickerModeEnabled || !(e.target instanceof Element)) return;
    e.preventDefault();
    e.stopPropagation();
    pick(e.target, e.ctrlKey || e.shiftKey);
  }

  window.enablePickerMode = function () {
    if (window.pickerModeEnabled) return true;
    window.pickerModeEnabled = true;
    document.body.style.cursor = 'crosshair';
    document.addEventListener('mouseover', onOver, true);
    document.addEventListener('click', onClick, true);
    post({ type: 'pickerModeChanged', enabled: true });
    return true;
  };

  window.disablePickerMode = function () {
    window.pickerModeEnabled = false;
    document.body.style.cursor = '';
    document.removeEventListener('mouseover', onOver, true);
    document.removeEventListener('click', onClick, true);
    window.clearHoverState();
    post({ type: 'pickerModeChanged', enabled: false });
    return true;
  };

  // Picks the parent of the current element in its place.
  window.selectParent = function () {
    const el = window.pickerCurrentElement;
    if (!hasParent(el)) return false;
    pick(el.parentElement, false);
    return true;
  };

  window.clearSelection = function () {
    selection.forEach(el => { el.style.boxShadow = ''; });
    selection = [];
    window.pickerCurrentElement = null;
    return true;
  };

  window.getPreviewText = function () {
    return selection.map(el => el.outerHTML).join('\n');
  };

  window.getSelectionInfo = function () {
    return JSON.stringify({
      xpaths: selection.map(xpathOf),
      count: selection.length,
      hasParent: hasParent(window.pickerCurrentElement),
      previewText: selection.map(el => (el.innerText || el.textContent || '').trim()).join('\n').substring(0, 2000)
    });
  };
})();
