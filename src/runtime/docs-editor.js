/*
 * The visual Markdown editor on the docs page editor. It asks the convert endpoint for the editor
 * state of the Markdown ({lead, blocks:[{raw, i, html}]}), shows the blocks in an editable
 * document, and hands back a block the user did not touch with its raw and i as received and an
 * edited or new one with its html. Saving in visual mode sets md_mode and md_visual, so the
 * server writes the Markdown from that state.
 */
(function () {
  'use strict';

  var config = document.getElementById('docs-ed-config');
  var form = document.getElementById('docs-page-form');
  var source = form && form.querySelector('textarea[name=body]');
  if (!config || !source) return;

  var words = JSON.parse(config.getAttribute('data-words') || '{}');
  var modeField = form.querySelector('input[name=md_mode]');
  var stateField = form.querySelector('input[name=md_visual]');
  var sourceField = source.closest('label') || source;
  var kinds = ['note', 'tip', 'important', 'warning', 'caution'];
  var mode = 'md';
  var lead = '';
  var baseline = {};
  var raws = {};

  function el(tag, cls, text) {
    var node = document.createElement(tag);
    if (cls) node.className = cls;
    if (text != null) node.textContent = text;
    return node;
  }

  // ---- screen -----------------------------------------------------------------------------

  var bar = el('div', 'docs-ed-bar');
  var split = el('div', 'docs-ed-split');
  var visual = el('div', 'docs docs-ed-visual docs-ed-hidden');
  var content = el('div', 'docs-content');
  var preview = el('iframe', 'docs-ed-preview docs-ed-hidden');
  var status = el('span', 'docs-ed-status');
  content.contentEditable = 'true';
  visual.appendChild(content);
  visual.style.setProperty('--docs-ed-code', JSON.stringify(words.language || ''));
  preview.title = words.preview || '';
  sourceField.parentNode.insertBefore(bar, sourceField);
  sourceField.parentNode.insertBefore(split, sourceField);
  split.appendChild(sourceField);
  split.appendChild(visual);
  split.appendChild(preview);

  var visualOnly = [];
  function button(word, run, onlyVisual) {
    var b = el('button', 'btn', words[word] || word);
    b.type = 'button';
    b.title = words[word] || word;
    b.setAttribute('data-docs-ed', word);
    // The mouse must not take the focus, or the selection in the document is lost.
    b.addEventListener('mousedown', function (e) { e.preventDefault(); });
    b.addEventListener('click', function () { run(b); });
    bar.appendChild(b);
    if (onlyVisual) visualOnly.push(b);
    return b;
  }
  function sep(onlyVisual) {
    var s = el('span', 'docs-ed-sep');
    bar.appendChild(s);
    if (onlyVisual) visualOnly.push(s);
  }

  var toVisual = button('visual', function () { if (mode === 'md') switchToVisual(); });
  var toMarkdown = button('markdown', function () { if (mode === 'visual') switchToMarkdown(); });
  var previewButton = button('preview', function () { togglePreview(); });
  sep(true);
  button('paragraph', function () { exec('formatBlock', '<p>'); }, true);
  ['h2', 'h3', 'h4'].forEach(function (h) { button(h, function () { exec('formatBlock', '<' + h + '>'); }, true); });
  sep(true);
  button('bold', function () { exec('bold'); }, true);
  button('italic', function () { exec('italic'); }, true);
  button('strike', function () { exec('strikeThrough'); }, true);
  button('code', function () { wrapInline('code'); }, true);
  button('link', function () { link(); }, true);
  button('docLink', function () { openDocDialog(); }, true);
  button('image', function () { image(); }, true);
  sep(true);
  button('ul', function () { list('insertUnorderedList'); }, true);
  button('ol', function () { list('insertOrderedList'); }, true);
  button('task', function () { task(); }, true);
  button('quote', function () { exec('formatBlock', '<blockquote>'); }, true);
  button('callout', function () { insertBlock(callout('note', '<p><br></p>')); }, true);
  button('codeBlock', function () { codeBlock(); }, true);
  button('table', function () { table(); }, true);
  button('rowAdd', function () { tableEdit('rowAdd'); }, true);
  button('colAdd', function () { tableEdit('colAdd'); }, true);
  button('rowDel', function () { tableEdit('rowDel'); }, true);
  button('colDel', function () { tableEdit('colDel'); }, true);
  button('hr', function () { exec('insertHorizontalRule'); }, true);
  sep(true);
  button('undo', function () { exec('undo'); }, true);
  button('redo', function () { exec('redo'); }, true);
  bar.appendChild(el('span', 'docs-ed-grow'));
  bar.appendChild(status);

  function show() {
    toVisual.classList.toggle('is-on', mode === 'visual');
    toMarkdown.classList.toggle('is-on', mode === 'md');
    visual.classList.toggle('docs-ed-hidden', mode !== 'visual');
    sourceField.classList.toggle('docs-ed-hidden', mode === 'visual');
    visualOnly.forEach(function (b) { b.classList.toggle('docs-ed-hidden', mode !== 'visual'); });
    previewButton.classList.toggle('is-on', split.classList.contains('has-preview'));
  }

  // ---- the convert endpoint ---------------------------------------------------------------

  function post(fields) {
    var body = new URLSearchParams(fields);
    body.set('lang', config.getAttribute('data-lang') || '');
    body.set('v', config.getAttribute('data-v') || '');
    status.textContent = words.busy || '';
    return fetch(config.getAttribute('data-url'), { method: 'POST', body: body, credentials: 'same-origin' })
      .then(function (r) {
        if (!r.ok) throw new Error(String(r.status));
        return r.json();
      })
      .then(function (json) { status.textContent = ''; return json; }, function (e) {
        status.textContent = words.failed || 'failed';
        throw e;
      });
  }

  // ---- state in and out -------------------------------------------------------------------

  function load(state) {
    lead = state.lead || '';
    baseline = {};
    raws = {};
    content.innerHTML = '';
    (state.blocks || []).forEach(function (b) {
      var holder = document.createElement('template');
      holder.innerHTML = b.html;
      Array.prototype.slice.call(holder.content.childNodes).forEach(function (node) {
        if (node.nodeType === 3 && !node.textContent.trim()) return;
        if (node.nodeType === 3) { var p = el('p'); p.appendChild(node); node = p; }
        node.setAttribute('data-docs-i', String(b.i));
        content.appendChild(node);
      });
      raws[b.i] = b.raw;
    });
    // What each block looks like untouched, as the browser writes it.
    Array.prototype.forEach.call(content.children, function (node) {
      var i = node.getAttribute('data-docs-i');
      baseline[i] = (baseline[i] || '') + node.outerHTML;
    });
  }

  function state() {
    var blocks = [];
    var nodes = Array.prototype.slice.call(content.childNodes);
    for (var k = 0; k < nodes.length; k++) {
      var node = nodes[k];
      if (loose(node)) {
        // A line the browser left loose in the document, its text and inline tags, is one paragraph.
        var line = el('p');
        while (k < nodes.length && loose(nodes[k])) line.appendChild(nodes[k++].cloneNode(true));
        k--;
        if (line.textContent.trim()) blocks.push({ html: line.outerHTML });
        continue;
      }
      if (node.nodeType !== 1) continue;
      var i = node.getAttribute('data-docs-i');
      // The nodes one block was drawn as stay together.
      var group = [node];
      while (i !== null && k + 1 < nodes.length && nodes[k + 1].nodeType === 1 && nodes[k + 1].getAttribute('data-docs-i') === i) group.push(nodes[++k]);
      var html = group.map(function (n) { return n.outerHTML; }).join('');
      if (i !== null && baseline[i] === html && raws[i] !== undefined) {
        blocks.push({ raw: raws[i], i: Number(i) });
      } else {
        blocks.push({ html: group.map(function (n) {
          var copy = n.cloneNode(true);
          copy.removeAttribute('data-docs-i');
          return copy.outerHTML;
        }).join('') });
      }
    }
    return { lead: lead, blocks: blocks };
  }

  function loose(node) {
    return node.nodeType === 3 || node.nodeType === 1 && !node.hasAttribute('data-docs-i') && getComputedStyle(node).display === 'inline';
  }

  function escapeHtml(s) {
    return s.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
  }

  function switchToVisual() {
    return post({ action: 'visual', body: source.value }).then(function (json) {
      load(json);
      mode = 'visual';
      modeField.value = 'visual';
      show();
      content.focus();
    });
  }

  function switchToMarkdown() {
    return post({ action: 'markdown', visual: JSON.stringify(state()) }).then(function (json) {
      source.value = json.markdown;
      mode = 'md';
      modeField.value = 'md';
      stateField.value = '';
      show();
    });
  }

  function field(name) {
    var f = form.querySelector('[name=' + name + ']');
    return f ? f.value : '';
  }

  function togglePreview() {
    if (split.classList.contains('has-preview')) {
      split.classList.remove('has-preview');
      preview.classList.add('docs-ed-hidden');
      show();
      return;
    }
    refreshPreview().then(function () {
      split.classList.add('has-preview');
      preview.classList.remove('docs-ed-hidden');
      show();
    });
  }

  function refreshPreview() {
    var fields = { action: 'preview', mode: mode, title: field('title'), summary: field('summary') };
    if (mode === 'visual') fields.visual = JSON.stringify(state());
    else fields.body = source.value;
    var empty = mode === 'visual' ? !content.textContent.trim() : !source.value.trim();
    return post(fields).then(function (json) {
      preview.srcdoc = empty && words.previewEmpty
        ? '<p style="font:15px system-ui;color:#6b7280;padding:18px">' + escapeHtml(words.previewEmpty) + '</p>'
        : json.html;
    });
  }

  var previewTimer = 0;
  function edited() {
    if (!split.classList.contains('has-preview')) return;
    clearTimeout(previewTimer);
    previewTimer = setTimeout(refreshPreview, 600);
  }
  content.addEventListener('input', edited);
  source.addEventListener('input', edited);

  form.addEventListener('submit', function () {
    if (mode !== 'visual') return;
    modeField.value = 'visual';
    stateField.value = JSON.stringify(state());
  });

  // ---- editing ----------------------------------------------------------------------------

  document.execCommand('defaultParagraphSeparator', false, 'p');

  function exec(command, value) {
    content.focus();
    document.execCommand(command, false, value);
  }

  var saved = null;
  function saveSelection() {
    var s = window.getSelection();
    saved = s.rangeCount && content.contains(s.getRangeAt(0).commonAncestorContainer) ? s.getRangeAt(0).cloneRange() : null;
  }
  function restoreSelection() {
    content.focus();
    if (!saved) return;
    var s = window.getSelection();
    s.removeAllRanges();
    s.addRange(saved);
  }

  // The browser may leave a new list inside the paragraph it was made from: the list is lifted out.
  function list(command) {
    exec(command);
    var s = window.getSelection();
    var at = s.rangeCount ? [s.anchorNode, s.anchorOffset] : null;
    Array.prototype.forEach.call(content.querySelectorAll('p > ul, p > ol'), function (l) {
      var p = l.parentNode;
      p.parentNode.insertBefore(l, p);
      if (!p.textContent.trim()) p.remove();
    });
    if (at) s.collapse(at[0], at[1]);
  }

  function insertHtml(html) {
    content.focus();
    document.execCommand('insertHTML', false, html);
  }

  function selectedText() {
    var s = window.getSelection();
    return s.rangeCount ? s.toString() : '';
  }

  function wrapInline(tag) {
    var text = selectedText();
    insertHtml('<' + tag + '>' + escapeHtml(text || tag) + '</' + tag + '>');
  }

  function link() {
    var url = window.prompt(words.linkUrl || 'URL', '');
    if (url === null) return;
    if (!url.trim()) exec('unlink');
    else exec('createLink', url.trim());
  }

  function image() {
    var url = window.prompt(words.imageUrl || 'URL', '');
    if (!url || !url.trim()) return;
    var alt = window.prompt(words.imageAlt || 'Alt', '') || '';
    insertHtml('<img src="' + escapeHtml(url.trim()).replace(/"/g, '&quot;') + '" alt="' + escapeHtml(alt).replace(/"/g, '&quot;') + '">');
  }

  function topBlock(node) {
    while (node && node.parentNode !== content) node = node.parentNode;
    return node;
  }

  function currentBlock() {
    var s = window.getSelection();
    return s.rangeCount && content.contains(s.anchorNode) ? topBlock(s.anchorNode) : null;
  }

  /** Puts a new block after the block the cursor is in, or at the end, with the cursor at its start or end. */
  function insertBlock(html, atEnd) {
    var holder = document.createElement('template');
    holder.innerHTML = html;
    var node = holder.content.firstChild;
    var after = currentBlock();
    if (after && after.nextSibling) content.insertBefore(node, after.nextSibling);
    else content.appendChild(node);
    var range = document.createRange();
    range.selectNodeContents(node.querySelector('p:not([contenteditable=false]),td,code,li') || node);
    range.collapse(!atEnd);
    var s = window.getSelection();
    s.removeAllRanges();
    s.addRange(range);
    edited();
    return node;
  }

  function callout(kind, inner) {
    return '<div class="docs-callout docs-callout-' + kind + '" data-kind="' + kind + '"><p class="docs-callout-title" contenteditable="false">'
      + escapeHtml(words['alert_' + kind] || kind) + '</p>' + inner + '</div>';
  }

  function codeBlock() {
    var text = selectedText();
    insertBlock('<div class="docs-code docs-code-has-head" data-lang=""><div class="docs-code-head" contenteditable="false">'
      + '<span class="docs-code-lang" data-docs-lang></span></div><pre><code>' + escapeHtml(text || '\n') + '</code></pre></div>');
  }

  function task() {
    var s = window.getSelection();
    var li = s.rangeCount && s.anchorNode && (s.anchorNode.nodeType === 1 ? s.anchorNode : s.anchorNode.parentNode).closest('li');
    if (li && content.contains(li)) {
      if (!li.classList.contains('docs-task')) {
        li.classList.add('docs-task');
        li.insertBefore(document.createTextNode(' '), li.firstChild);
        li.insertBefore(el('input'), li.firstChild).type = 'checkbox';
      }
      edited();
      return;
    }
    insertBlock('<ul><li class="docs-task"><input type="checkbox"> ' + escapeHtml(selectedText()) + '</li></ul>', true);
  }

  function table() {
    var cell = '<td><br></td>';
    insertBlock('<div class="docs-table"><table><thead><tr><th><br></th><th><br></th></tr></thead><tbody><tr>' + cell + cell + '</tr></tbody></table></div>');
  }

  function tableEdit(what) {
    var s = window.getSelection();
    var node = s.rangeCount ? s.anchorNode : null;
    var cell = node && (node.nodeType === 1 ? node : node.parentNode).closest('td,th');
    if (!cell || !content.contains(cell)) return;
    var row = cell.parentNode;
    var tableNode = cell.closest('table');
    var index = Array.prototype.indexOf.call(row.children, cell);
    var rows = Array.prototype.slice.call(tableNode.rows);
    if (what === 'rowAdd') {
      var fresh = document.createElement('tr');
      for (var k = 0; k < row.children.length; k++) fresh.appendChild(el('td')).appendChild(el('br'));
      if (row.parentNode.tagName === 'THEAD') {
        var body = tableNode.tBodies[0] || tableNode.appendChild(el('tbody'));
        body.insertBefore(fresh, body.firstChild);
      } else row.parentNode.insertBefore(fresh, row.nextSibling);
    } else if (what === 'colAdd') {
      rows.forEach(function (r) {
        var c = el(r.parentNode.tagName === 'THEAD' ? 'th' : 'td');
        c.appendChild(el('br'));
        r.insertBefore(c, r.children[index + 1] || null);
      });
    } else if (what === 'rowDel') {
      if (rows.length > 1 && row.parentNode.tagName !== 'THEAD') row.remove();
    } else if (what === 'colDel') {
      if (row.children.length > 1) rows.forEach(function (r) { if (r.children[index]) r.children[index].remove(); });
    }
    edited();
  }

  // Task boxes keep their state in the checked attribute, which the state carries.
  content.addEventListener('change', function (e) {
    if (e.target.matches('input[type=checkbox]')) {
      if (e.target.checked) e.target.setAttribute('checked', '');
      else e.target.removeAttribute('checked');
      edited();
    }
  });

  var pop = null;
  function closePop() {
    if (pop) pop.remove();
    pop = null;
  }
  document.addEventListener('mousedown', function (e) { if (pop && !pop.contains(e.target)) closePop(); });

  content.addEventListener('click', function (e) {
    var lang = e.target.closest('.docs-code-lang');
    if (lang && content.contains(lang)) {
      var wrapper = lang.closest('.docs-code');
      var value = window.prompt(words.language || 'Language', wrapper.getAttribute('data-lang') || '');
      if (value === null) return;
      value = value.trim().toLowerCase();
      wrapper.setAttribute('data-lang', value);
      lang.textContent = value;
      var code = wrapper.querySelector('code');
      if (code) code.className = value ? 'language-' + value : '';
      edited();
      return;
    }
    var title = e.target.closest('.docs-callout-title');
    if (title && content.contains(title)) calloutMenu(title.closest('.docs-callout'), title);
  });

  /** The callout's kinds, and "clear", which takes the box away and keeps its text. */
  function calloutMenu(box, title) {
    closePop();
    pop = el('div', 'docs-ed-pop');
    kinds.concat(['clear']).forEach(function (kind) {
      var b = el('button', 'btn', kind === 'clear' ? words.clear || 'clear' : words['alert_' + kind] || kind);
      b.type = 'button';
      b.addEventListener('click', function () {
        if (kind === 'clear') {
          title.remove();
          while (box.firstChild) box.parentNode.insertBefore(box.firstChild, box);
          box.remove();
        } else {
          box.className = 'docs-callout docs-callout-' + kind;
          box.setAttribute('data-kind', kind);
          title.textContent = words['alert_' + kind] || kind;
        }
        closePop();
        edited();
      });
      pop.appendChild(b);
    });
    var r = title.getBoundingClientRect();
    pop.style.left = (r.left + window.scrollX) + 'px';
    pop.style.top = (r.bottom + window.scrollY + 4) + 'px';
    document.body.appendChild(pop);
  }

  content.addEventListener('keydown', function (e) {
    if ((e.ctrlKey || e.metaKey) && e.key.toLowerCase() === 'k') {
      e.preventDefault();
      link();
    }
  });

  // Pasted text comes in plain, so no foreign markup reaches the page.
  content.addEventListener('paste', function (e) {
    e.preventDefault();
    document.execCommand('insertText', false, (e.clipboardData || window.clipboardData).getData('text/plain'));
  });

  // ---- the doc-link dialog ----------------------------------------------------------------

  var dialog = document.getElementById('docs-ed-doc');
  var pagePick = document.getElementById('docs-ed-doc-page');
  var anchorField = document.getElementById('docs-ed-doc-anchor');
  var textField = document.getElementById('docs-ed-doc-text');
  var go = dialog && dialog.querySelector('[data-docs-ed-doc-go]');

  function openDocDialog() {
    if (!dialog) return;
    saveSelection();
    textField.value = selectedText();
    anchorField.value = '';
    pagePick.value = '';
    dialog.showModal();
  }

  if (go) go.addEventListener('click', function () {
    var path = pagePick.value;
    if (!path) { pagePick.focus(); return; }
    var option = pagePick.options[pagePick.selectedIndex];
    // The option reads "— — Title  ·  path": the title is what stands between the dashes and the dot.
    var title = option.textContent.replace(/^(— )*/, '').replace(/\s+·\s+[^·]*$/, '');
    var anchor = anchorField.value.trim().replace(/^#/, '');
    var text = textField.value.trim() || title;
    dialog.close();
    restoreSelection();
    insertHtml('<a class="docs-doclink" href="doc:' + escapeHtml(path + (anchor ? '#' + anchor : '')).replace(/"/g, '&quot;') + '">' + escapeHtml(text) + '</a>');
  });

  show();
})();
