// Talletix document profile, contract version 1: bounded counts over the rendered document and
// two digest materials, returned as one object. __TALLETIX_MAX_NODES__ and
// __TALLETIX_MAX_DIGEST_BYTES__ are replaced by the host before injection.
// shapeMaterial lists "depth:tag" per element; contentMaterial is the visible text, whitespace
// collapsed. Both stop (and are flagged truncated) before exceeding the UTF-8 byte limit.
(function () {
  const MAX_NODES = __TALLETIX_MAX_NODES__;
  const MAX_DIGEST_BYTES = __TALLETIX_MAX_DIGEST_BYTES__;
  const MAX_TEXT_NODES = 200000;
  const MAX_TEXT_CODE_POINTS = 1000000;
  const MAX_TITLE_CODE_POINTS = 16384;
  const LANDMARK_TAGS = ['main', 'nav', 'header', 'footer', 'aside'];
  const LANDMARK_ROLES = ['banner', 'navigation', 'main', 'contentinfo', 'complementary', 'search', 'region', 'form'];
  const SKIP_TEXT = ['script', 'style', 'noscript', 'template'];
  const encoder = new TextEncoder();

  function material() {
    return { text: '', bytes: 0, truncated: false };
  }
  function append(m, piece) {
    if (m.truncated) return;
    const size = encoder.encode(piece).length;
    if (m.bytes + size > MAX_DIGEST_BYTES) { m.truncated = true; return; }
    m.text += piece;
    m.bytes += size;
  }

  const codePoints = s => Array.from(s).length;
  const shape = material();
  const content = material();
  const counts = { heading: 0, link: 0, form: 0, input: 0, button: 0, main: 0, article: 0, section: 0, listItem: 0, script: 0, jsonLd: 0, landmark: 0 };
  let nodeCount = 0, maxDepth = 0, traversalTruncated = false;

  // Elements in document order, depth-first, up to MAX_NODES.
  const stack = document.documentElement ? [[document.documentElement, 0]] : [];
  while (stack.length) {
    const [el, depth] = stack.pop();
    if (nodeCount >= MAX_NODES) { traversalTruncated = true; break; }
    nodeCount++;
    if (depth > maxDepth) maxDepth = depth;
    const tag = el.tagName.toLowerCase();
    append(shape, depth + ':' + tag + '\n');
    if (/^h[1-6]$/.test(tag)) counts.heading++;
    if (tag === 'a' && el.hasAttribute('href')) counts.link++;
    if (tag === 'form') counts.form++;
    if (tag === 'input' || tag === 'textarea' || tag === 'select') counts.input++;
    if (tag === 'button') counts.button++;
    if (tag === 'main') counts.main++;
    if (tag === 'article') counts.article++;
    if (tag === 'section') counts.section++;
    if (tag === 'li') counts.listItem++;
    if (tag === 'script') {
      counts.script++;
      if ((el.getAttribute('type') || '').toLowerCase() === 'application/ld+json') counts.jsonLd++;
    }
    if (LANDMARK_TAGS.includes(tag) || LANDMARK_ROLES.includes((el.getAttribute('role') || '').toLowerCase())) counts.landmark++;
    for (let i = el.children.length - 1; i >= 0; i--) stack.push([el.children[i], depth + 1]);
  }

  // Visible text: text nodes under body whose element is rendered.
  let visibleTextLength = 0, visibleTextTruncated = false, textNodes = 0;
  if (document.body) {
    const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
      const parent = walker.currentNode.parentElement;
      if (!parent || SKIP_TEXT.includes(parent.tagName.toLowerCase()) || parent.getClientRects().length === 0) continue;
      const text = walker.currentNode.nodeValue.replace(/\s+/g, ' ').trim();
      if (!text) continue;
      if (textNodes >= MAX_TEXT_NODES) { visibleTextTruncated = true; break; }
      textNodes++;
      const length = codePoints(text);
      if (visibleTextLength + length > MAX_TEXT_CODE_POINTS) {
        visibleTextLength = MAX_TEXT_CODE_POINTS;
        visibleTextTruncated = true;
        break;
      }
      visibleTextLength += length;
      append(content, text + '\n');
    }
  }

  const titleLength = codePoints(document.title || '');

  return {
    version: 1,
    limits: {
      maxNodes: MAX_NODES,
      maxDigestMaterialBytes: MAX_DIGEST_BYTES,
      maxTextNodes: MAX_TEXT_NODES,
      maxTextCodePoints: MAX_TEXT_CODE_POINTS,
      maxTitleCodePoints: MAX_TITLE_CODE_POINTS
    },
    traversalTruncated: traversalTruncated,
    visibleTextTruncated: visibleTextTruncated,
    titleTruncated: titleLength > MAX_TITLE_CODE_POINTS,
    nodeCount: nodeCount,
    maxDepth: maxDepth,
    visibleTextLength: visibleTextLength,
    titleLength: Math.min(titleLength, MAX_TITLE_CODE_POINTS),
    headingCount: counts.heading,
    linkCount: counts.link,
    formCount: counts.form,
    inputCount: counts.input,
    buttonCount: counts.button,
    mainCount: counts.main,
    articleCount: counts.article,
    sectionCount: counts.section,
    listItemCount: counts.listItem,
    scriptCount: counts.script,
    jsonLdCount: counts.jsonLd,
    landmarkCount: counts.landmark,
    shapeMaterial: shape.text,
    contentMaterial: content.text,
    shapeDigestMaterialTruncated: shape.truncated,
    contentDigestMaterialTruncated: content.truncated
  };
})();
