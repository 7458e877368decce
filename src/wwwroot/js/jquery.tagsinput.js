// The project's own tag box behind HtmlHelpers.TagBox (the npm jquery-tags-input keeps no tag ids). The hidden input holds
// "name|id,name2|id2,typed name" ("|" in a name as %7C); a tag picked from the autocomplete ("text|id" lines) keeps its id,
// a typed one has none (refused with autocompleteonly). onAddTag(tagId, tagName) and onRemoveTag(tagId) get the tag's id
// (0 for a typed one); linkFormat links each tag to linkFormat + id; $(input).addTag("name|id") adds one from script.
(function ($) {
	function parse(tag) {
		var i = tag.lastIndexOf("|");
		return { name: (i < 0 ? tag : tag.substr(0, i)).replace(/%7C/g, "|"), id: i < 0 ? 0 : parseInt(tag.substr(i + 1)) || 0 };
	}

	$.fn.tagsInput = function (o) {
		return this.each(function () {
			var input = $(this).hide(), id = this.id;
			var holder = $("<div class='tagsinput'></div>").attr("id", id + "_tagsinput").css({ width: o.width || "", height: "auto" }).insertAfter(input);
			var fake = $("<input />").attr({ id: id + "_tag", type: o.newValuesInputType || "text", placeholder: o.defaultText || "" });
			$("<div></div>").attr("id", id + "_addTag").append(fake).appendTo(holder);
			holder.append("<div class='tags_clear'></div>");

			function tags() { return $.grep(input.val().split(","), function (t) { return t; }); }

			function show(tag) {
				var t = parse(tag), label = o.linkFormat ? $("<a></a>").attr("href", o.linkFormat + (t.id || encodeURIComponent(t.name))) : $("<span></span>");
				$("<span class='tag'></span>").append(label.text(t.name), " ", $("<a href='#'>x</a>").click(function () {
					input.val($.grep(tags(), function (x) { return x != tag; }).join(","));
					$(this).parent().remove();
					if (o.onRemoveTag) o.onRemoveTag(t.id);
					return false;
				})).insertBefore(fake.parent());
			}

			input.data("addTag", function (name, tagId) {
				name = $.trim(name);
				var tag = name.replace(/\|/g, "%7C").replace(/,/g, " ") + (tagId ? "|" + tagId : "");
				fake.val("");
				if (!name || $.grep(tags(), function (x) { return parse(x).name.toLowerCase() == name.toLowerCase(); }).length) return;
				input.val(tags().concat(tag).join(","));
				show(tag);
				if (o.onAddTag) o.onAddTag(tagId || 0, name);
			});

			$.each(tags(), function (i, t) { show(t); });
			if (o.autocomplete_url)
				fake.autocomplete(o.autocomplete_url).on("result", function (e, data) { input.data("addTag")(data[0], data[1]); });
			fake.on("keydown", function (e) {
				if ((e.which == 13 || e.which == 188) && fake.val()) {
					if (!o.autocompleteonly) input.data("addTag")(fake.val(), 0);
					return false;
				}
			}).on("blur", function () {
				if (fake.val() && !o.autocompleteonly) input.data("addTag")(fake.val(), 0);
			});
			holder.click(function () { fake.focus(); });
		});
	};

	$.fn.addTag = function (tag) {
		return this.each(function () {
			var t = parse(tag);
			if ($(this).data("addTag")) $(this).data("addTag")(t.name, t.id);
		});
	};
})(jQuery);
