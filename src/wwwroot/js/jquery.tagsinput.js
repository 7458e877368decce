// The project's own tag box for HtmlHelpers.TagBox: the hidden input holds "name|id" (or plain name) items joined by commas,
// each shown as a tag (a link to linkFormat + id when it has an id) with an "x" to remove it. Picking a line of
// autocomplete_url adds that name and id; Enter or a comma adds the typed name, unless autocompleteonly.
// onAddTag(tagId, tagName) and onRemoveTag(tagId) run after each change.
(function ($) {
	$.fn.tagsInput = function (o) {
		return this.each(function () {
			var real = $(this).hide(), id = real.attr("id");
			var holder = $("<div class='tagsinput'></div>").attr("id", id + "_tagsinput").addClass(o.cssClass || "").css({ width: o.width || "auto", height: "auto" }).insertAfter(real);
			var input = $("<input type='text' />").attr({ id: id + "_tag", placeholder: o.defaultText }).appendTo(holder);
			function items() { return real.val() ? real.val().split(",") : []; }
			function show(item) {
				var p = item.split("|"), tag = $("<span class='tag'></span>").insertBefore(input);
				(o.linkFormat && p[1] ? $("<a></a>").attr("href", o.linkFormat + p[1]) : $("<span></span>")).text(p[0]).appendTo(tag);
				$("<a href='#'> x</a>").appendTo(tag).on("click", function () {
					real.val($.grep(items(), function (i) { return i != item; }).join(","));
					tag.remove();
					if (o.onRemoveTag) o.onRemoveTag(p[1] || p[0]);
					return false;
				});
			}
			function add(name, tagId) {
				name = $.trim(name).replace(/[,|]/g, " ");
				input.val("");
				if (!name || $.grep(items(), function (i) { return i.split("|")[0] == name; }).length) return;
				var item = tagId ? name + "|" + tagId : name;
				real.val(items().concat(item).join(","));
				show(item);
				if (o.onAddTag) o.onAddTag(tagId || 0, name);
			}
			$.each(items(), function (i, item) { show(item); });
			if (o.autocomplete_url) input.autocomplete(o.autocomplete_url).on("result", function (e, data) { add(data[0], data[1]); });
			if (!o.autocompleteonly) input.on("keydown", function (e) { if (e.which == 13 || e.which == 188) { add(input.val()); return false; } });
		});
	};
})(jQuery);
