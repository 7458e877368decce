// The project's own browser-side HTML sanitizer behind HtmlHelpers.RichEditor: HtmlSanitizer.SanitizeHtml(html) keeps the
// tags of AllowedTags with the attributes of AllowedAttributes and drops everything else (scripts, event handlers,
// javascript: links). A page may allow more, as EditTicket does with HtmlSanitizer.AllowedAttributes["checked"] = true.
var HtmlSanitizer = {
	AllowedTags: { A: 1, B: 1, BLOCKQUOTE: 1, BR: 1, CODE: 1, DIV: 1, EM: 1, FONT: 1, H1: 1, H2: 1, H3: 1, H4: 1, H5: 1, H6: 1, HR: 1, I: 1,
		IMG: 1, INPUT: 1, LI: 1, OL: 1, P: 1, PRE: 1, S: 1, SPAN: 1, STRIKE: 1, STRONG: 1, SUB: 1, SUP: 1, TABLE: 1, TBODY: 1, TD: 1,
		TH: 1, THEAD: 1, TR: 1, U: 1, UL: 1 },
	AllowedAttributes: { alt: 1, color: 1, colspan: 1, href: 1, rowspan: 1, size: 1, src: 1, style: 1, target: 1, title: 1, type: 1 },

	SanitizeHtml: function (html) {
		var body = new DOMParser().parseFromString("<body>" + html + "</body>", "text/html").body;
		(function clean(node) {
			Array.prototype.slice.call(node.childNodes).forEach(function (child) {
				if (child.nodeType == 3) return;
				if (child.nodeType != 1 || !HtmlSanitizer.AllowedTags[child.tagName]) {
					if (child.nodeType == 1 && !/^(SCRIPT|STYLE|IFRAME|OBJECT|EMBED)$/.test(child.tagName)) { //keep the text of an unknown tag
						clean(child);
						while (child.firstChild) node.insertBefore(child.firstChild, child);
					}
					node.removeChild(child);
					return;
				}
				for (var i = child.attributes.length - 1; i >= 0; i--) {
					var a = child.attributes[i];
					if (!HtmlSanitizer.AllowedAttributes[a.name.toLowerCase()] || /^\s*(javascript|vbscript|data):/i.test(a.value) && !/^data:image\//i.test(a.value))
						child.removeAttribute(a.name);
				}
				clean(child);
			});
		})(body);
		return body.innerHTML;
	}
};
