/*
 * Generates a self-invoking JavaScript string that, once run in the page, attaches one
 * MutationObserver per CSS selector to the elements that selector matches at that moment. Each
 * observed change goes back to the host through window.chrome.webview.postMessage as JSON of type
 * 'dom-mutation'. Delivery is either immediate or debounced per changed node. The observer config
 * depends on the trigger's attribute list, and every observer created is kept on
 * window.__gMutationObservers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Talletix.Scripting
{
    /// <summary>
    /// Builds the JavaScript MutationObserver injection script
    /// from EventTrigger attribute settings.
    /// </summary>
    public static class DomMutationObserver
    {
        /// <summary>
        /// Build the injection script for a given DOM mutation trigger.
        /// Observes each matched element with subtree:true.
        /// </summary>
        public static string BuildObserverScript(EventTrigger trigger, int triggerIndex)
        {
            // Selector comes first, then Selectors, and duplicates are kept, so a selector listed
            // twice gets two observers and posts each change twice.
            var selectors = new List<string>();
            if (!string.IsNullOrEmpty(trigger.Selector))
                selectors.Add(trigger.Selector);
            if (trigger.Selectors != null)
                selectors.AddRange(trigger.Selectors);

            // Serializing to JSON gives a valid JS array literal with quotes escaped; an empty
            // list becomes [] and the script then observes nothing.
            var selectorsJson = JsonSerializer.Serialize(selectors);
            var debounce = trigger.Debounce;
            // The index names a timer slot inside each node's WeakMap entry, so a new mutation on
            // the same node restarts that slot; with debounceMs 300 and three changes 100 ms
            // apart, only the third is posted, 300 ms after it.
            var triggerIdx = triggerIndex;

            string configJson;
            // With an attribute list, childList is left out of the config, so added or removed
            // children are not reported.
            if (trigger.Attributes != null && trigger.Attributes.Count > 0)
            {
                // Split "textContent" (MutationObserver pseudo-attribute) from
                // real attribute names — the attributeFilter doesn't support it.
                var realAttrs = trigger.Attributes
                    .Where(a => a != "textContent")
                    .ToList();
                // For Attributes ["class","textContent"] the config gets attributes true with
                // attributeFilter ["class"] and characterData true; ["textContent"] alone turns
                // attribute watching off.
                var includeTextContent = trigger.Attributes.Contains("textContent");

                var attRow = realAttrs.Count > 0
                    ? JsonSerializer.Serialize(realAttrs)
                    : "[]";
                // In this verbatim interpolated string doubled braces become literal braces, and
                // the attributeFilter line is dropped entirely when there are no real attributes.
                configJson = $@"{{
      attributes: {(realAttrs.Count > 0 ? "true" : "false")},
      attributeOldValue: {(realAttrs.Count > 0 ? "true" : "false")},
      {(realAttrs.Count > 0 ? "attributeFilter: " + attRow + "," : "")}
      characterData: {(includeTextContent ? "true" : "false")},
      characterDataOldValue: {(includeTextContent ? "true" : "false")},
      subtree: true
    }}";
            }
            else
            {
                // With no attribute list every mutation kind is watched, including child additions
                // and removals.
                configJson = @"{
      childList: true,
      subtree: true,
      characterData: true,
      characterDataOldValue: true,
      attributes: true,
      attributeOldValue: true
    }";
            }

            // querySelectorAll runs once, so elements added later are not observed; newValue is
            // the text for characterData, the current attribute value for attributes and null for
            // childList, and text-node targets report their parent element.
            return $@"(function() {{
  var selectors = {selectorsJson};
  var debounceMs = {debounce};
  var triggerIdx = {triggerIdx};

  window.__gMutationObservers = window.__gMutationObservers || [];
  var debounceTimers = new WeakMap();

  var config = {configJson};

  function postMutation(selector, mutation) {{
    var mt = mutation.type;
    var oldVal = mutation.oldValue;
    var newVal = mt === 'characterData' ? mutation.target.textContent
               : mt === 'attributes' ? mutation.target.getAttribute(mutation.attributeName) : null;
    var el = mutation.target.nodeType === 1 ? mutation.target : mutation.target.parentElement;
    window.chrome.webview.postMessage(JSON.stringify({{
      type: 'dom-mutation', selector: selector, oldValue: oldVal, newValue: newVal,
      attribute: mutation.attributeName || null, mutationType: mt,
      elementId: el ? el.id : null, elementClass: el ? el.className : null,
      timestamp: new Date().toISOString()
    }}));
  }}

  selectors.forEach(function(sel) {{
    var elements = document.querySelectorAll(sel);
    if (elements.length === 0) return;
    var observer = new MutationObserver(function(mutations) {{
      mutations.forEach(function(m) {{
        if (debounceMs > 0) {{
          var key = m.target;
          var existing = debounceTimers.get(key) || {{}};
          if (existing[triggerIdx]) clearTimeout(existing[triggerIdx]);
          existing[triggerIdx] = setTimeout(function() {{ postMutation(sel, m); }}, debounceMs);
          debounceTimers.set(key, existing);
        }} else {{
          postMutation(sel, m);
        }}
      }});
    }});
    elements.forEach(function(el) {{ observer.observe(el, config); }});
    window.__gMutationObservers.push(observer);
  }});
}})();";
        }
    }
}
