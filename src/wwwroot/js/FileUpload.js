// The project's own script for the _FileUpload partial: picked files go at once to data-upload-url?key=<uploadKey>, the
// server keeps them under that key and the form posts only uploadKey; a listed file's x takes it back (data-remove-url).
$(function () {
	$(".fileupload").each(function () {
		var box = $(this), key = box.find(".uploadKey").val(), submit = box.closest("form").find("[type=submit]");
		box.find("input[type=file]").on("change", function () {
			var data = new FormData(), files = $.makeArray(this.files);
			$.each(files, function (i, f) { data.append("file" + i, f); });
			this.value = "";
			submit.prop("disabled", true);
			$.ajax({ url: box.data("upload-url") + "?key=" + encodeURIComponent(key), type: "POST", data: data, processData: false, contentType: false })
				.done(function () {
					$.each(files, function (i, f) {
						var row = $("<div></div>").text(f.name + " ").appendTo(box.find(".fileList"));
						$("<a href='javascript:void(0)'>x</a>").appendTo(row).click(function () {
							$.post(box.data("remove-url"), { name: f.name, key: key });
							row.remove();
						});
					});
				})
				.fail(function (x) { alert(x.status + " " + x.statusText); })
				.always(function () { submit.prop("disabled", false); });
		});
	});
});
