// The project's own plain autocomplete: $(input).autocomplete(url) asks url?q=<text> for lines "text|id" and lists them
// under the input; picking one fills the input and triggers "result" with [text, id].
(function ($) {
	$.Autocompleter = function (input, url) {
		var box = $("<ul class='ac_results'></ul>").hide().appendTo("body"), last = null;
		$(input).on("keyup", function () {
			var q = $(input).val();
			if (q == last) return;
			last = q;
			if (!q) return box.hide();
			$.get(url, { q: q }, function (text) {
				var rows = $.grep(String(text).split(/\r?\n/), function (l) { return l; });
				var off = $(input).offset();
				box.empty().css({ left: off.left, top: off.top + $(input).outerHeight() }).toggle(rows.length > 0);
				$.each(rows, function (i, row) {
					var data = row.split("|");
					$("<li></li>").text(data[0]).appendTo(box).on("mousedown", function () {
						$(input).val(data[0]);
						box.hide();
						$(input).trigger("result", [data, data[0]]);
					});
				});
			});
		}).on("blur", function () { box.hide(); });
	};
	$.fn.autocomplete = function (url) {
		return this.each(function () { new $.Autocompleter(this, url); });
	};
})(jQuery);
