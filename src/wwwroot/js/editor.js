// The rich text box of HtmlHelpers.RichEditor: $(textarea).wswgEditor() puts an editable frame holding the textarea's HTML
// in its place, and the frame's HTML goes back into the textarea when its form is posted. wswgEditor is the box last made:
// getEditorDoc() its frame's document, doCheck() copies the frame into the textarea now (through HtmlSanitizer unless the
// box was made with noSanitation), ShowEditor() shows the frame.
var wswgEditor = {
	init: function (textarea, options) {
		this.textarea = textarea;
		this.options = options || {};
		this.frame = $("<iframe class='wswgEditor' frameborder='0'></iframe>")
			.css({ width: "100%", height: $(textarea).outerHeight() || 200 }).insertBefore(textarea).get(0);
		var doc = this.getEditorDoc();
		doc.open();
		doc.write("<!DOCTYPE html><html><body>" + textarea.value + "</body></html>");
		doc.close();
		doc.designMode = "on";
		$(textarea).hide();
		$(textarea.form).on("submit", function () { wswgEditor.doCheck(); });
	},
	getEditorDoc: function () { return this.frame.contentWindow.document; },
	doCheck: function () {
		var html = this.getEditorDoc().body.innerHTML;
		this.textarea.value = this.options.noSanitation ? html : HtmlSanitizer.SanitizeHtml(html);
	},
	ShowEditor: function () { $(this.frame).show(); $(this.textarea).hide(); }
};

$.fn.wswgEditor = function (options) {
	return this.each(function () { wswgEditor.init(this, options); });
};

// Grow a textarea, or the editor's frame, to the height of what it holds.
function AutoResize(textarea) {
	textarea.style.height = "auto";
	textarea.style.height = textarea.scrollHeight + "px";
}

function AutoResizeEditableIframe(doc) {
	var frame = doc.defaultView.frameElement;
	frame.style.height = Math.max(200, doc.documentElement.scrollHeight) + "px";
}
