/*
 * The reader's script on every public docs page: shows the code blocks' copy buttons and copies
 * the code, and marks the table-of-contents entry of the heading in view.
 */
(function () {
  'use strict';

  function copyText(text) {
    if (navigator.clipboard && window.isSecureContext) return navigator.clipboard.writeText(text);
    // Without the clipboard API (a page over plain http), a hidden text area is copied instead.
    var area = document.createElement('textarea');
    area.value = text;
    area.style.position = 'fixed';
    area.style.opacity = '0';
    document.body.appendChild(area);
    area.select();
    var ok = document.execCommand('copy');
    area.remove();
    return ok ? Promise.resolve() : Promise.reject(new Error('copy'));
  }

  function setUpCopy() {
    document.querySelectorAll('button[data-docs-copy]').forEach(function (button) {
      var label = button.textContent;
      button.hidden = false;
      button.addEventListener('click', function () {
        var code = button.closest('.docs-code').querySelector('pre code') || button.closest('.docs-code').querySelector('pre');
        copyText(code.textContent).then(function () {
          button.textContent = button.getAttribute('data-copied') || label;
          setTimeout(function () { button.textContent = label; }, 1500);
        });
      });
    });
  }

  function setUpToc() {
    var links = Array.prototype.slice.call(document.querySelectorAll('.docs-toc a[href^="#"]'));
    var headings = links.map(function (a) { return document.getElementById(decodeURIComponent(a.getAttribute('href').slice(1))); });
    if (links.length === 0) return;
    function mark() {
      // The heading in view is the last one whose top has passed the upper fifth of the window.
      var current = 0;
      headings.forEach(function (h, i) { if (h && h.getBoundingClientRect().top <= window.innerHeight / 5) current = i; });
      links.forEach(function (a, i) { a.classList.toggle('docs-current', i === current); });
    }
    window.addEventListener('scroll', mark, { passive: true });
    window.addEventListener('resize', mark);
    mark();
  }

  function start() {
    setUpCopy();
    setUpToc();
  }

  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start);
  else start();
})();
