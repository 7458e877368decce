// The attachment picker of the _FileUpload partial: the chosen files go to File/FileUpload under the form's uploadKey
// (the form's action takes them from there), each listed with a link that takes it back (File/RemoveFileUpload).
$(function () {
	$(".fileupload").each(function () {
		var box = $(this), key = box.find(".uploadKey").val(), list = box.find(".fileList");
		box.find("input[type=file]").change(function () {
			var data = new FormData();
			$.each(this.files, function (i, f) { data.append("file" + i, f); });
			var names = $.map(this.files, function (f) { return f.name; });
			var wait = $("<img>").attr("src", box.data("indicator-url")).appendTo(list);
			this.value = "";
			$.ajax({ url: box.data("upload-url") + "?key=" + encodeURIComponent(key), type: "POST", data: data, processData: false, contentType: false })
				.always(function () { wait.remove(); })
				.done(function () {
					$.each(names, function (i, name) {
						var item = $("<div>").text(name + " ").appendTo(list);
						$("<a href='javascript:;'>x</a>").appendTo(item).click(function () {
							$.post(box.data("remove-url"), { name: name, key: key });
							item.remove();
						});
					});
				});
		});
	});
});
