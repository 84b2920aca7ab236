// Talletix action recorder: records clicks and text entry as action steps. Each action is posted
// as {type:'actionRecorded', action} while recording; stop() returns every action recorded.
// Needs window.__domUtils (Talletix.domUtils.js), which is injected first.
(function () {
  if (window.__actionRecorder) return;

  const u = window.__domUtils;
  let recording = false;
  let actions = [];

  function describe(el) {
    const text = isTextField(el) ? (el.getAttribute('aria-label') || el.name || el.id || '') : u.getText(el);
    return text ? text.substring(0, 60) : el.tagName.toLowerCase();
  }

  function record(type, el, value) {
    const action = {
      type: type,
      selector: u.getCssSelector(el),
      selectorType: 'css',
      value: value === undefined ? null : value,
      description: (type === 'Click' ? 'Click ' : 'Enter text into ') + describe(el),
      timestamp: Date.now()
    };
    actions.push(action);
    u.post({ type: 'actionRecorded', action: action });
  }

  function isTextField(el) {
    const tag = el.tagName.toLowerCase();
    if (tag === 'textarea' || tag === 'select') return true;
    if (tag !== 'input') return el.isContentEditable;
    return !['button', 'submit', 'reset', 'checkbox', 'radio', 'image', 'file', 'hidden'].includes((el.type || 'text').toLowerCase());
  }

  function onClick(e) {
    if (!recording || !(e.target instanceof Element)) return;
    if (isTextField(e.target)) return; // focusing a field is recorded as its text entry instead
    record('Click', e.target);
  }

  function onChange(e) {
    if (!recording || !(e.target instanceof Element) || !isTextField(e.target)) return;
    record('EnterText', e.target, e.target.isContentEditable ? e.target.innerText : e.target.value);
  }

  window.__actionRecorder = {
    start() {
      if (recording) return true;
      actions = [];
      recording = true;
      document.addEventListener('click', onClick, true);
      document.addEventListener('change', onChange, true);
      u.post({ type: 'recordingStarted' });
      return true;
    },
    stop() {
      recording = false;
      document.removeEventListener('click', onClick, true);
      document.removeEventListener('change', onChange, true);
      u.post({ type: 'recordingStopped', count: actions.length });
      return actions;
    },
    get isRecording() { return recording; }
  };
})();
