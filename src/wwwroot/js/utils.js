// The project's own script helpers for the layout (search box, user menu, announcement bars).

function DoSearch() {
	window.location.href = globalRootAppUrl + "Tickets/Search?q=" + encodeURIComponent($("#tbQuery").val());
}

function ShowRecents() {
	var div = $("#divRecent").toggle();
	if (div.is(":visible"))
		div.load(globalRootAppUrl + "User/GetRecentlyViewedTIckets");
}

// Conditions named by the bars' data-conditionfunction: a bar shows only when its condition is true.
function areNotificationsDisabled() {
	return "Notification" in window && Notification.permission != "granted";
}

// The hub's "browserPush" to a tech (grid and ticket page): a browser notification that opens the ticket when clicked.
function ShowBrowserPush(title, body, ticketId) {
	if (!("Notification" in window) || Notification.permission != "granted") return;
	new Notification(title, { body: body }).onclick = function () { window.open(globalRootAppUrl + "Ticket/" + ticketId); };
}

function IsIE() {
	return /MSIE |Trident\//.test(navigator.userAgent);
}

function isDarkMode() {
	return window.matchMedia && window.matchMedia("(prefers-color-scheme: dark)").matches;
}

// the text of an HTML-encoded string (the language strings come encoded)
function DecodeHtml(html) {
	return $("<textarea/>").html(html).text();
}

// KB article page: an image of the body that is an attached file hides that file's thumbnail (lnkFile<id>), and an image
// not in a link yet opens full size.
function HideInlineImgThunmbsAndAddLink() {
	$("#body img").each(function () {
		var m = /File\/Get\/(\d+)/i.exec(this.src);
		if (m) $("#lnkFile" + m[1]).hide();
		if (!$(this).closest("a").length) $(this).wrap($("<a target='_blank'></a>").attr("href", this.src));
	});
}

// Links to a YouTube or Vimeo video inside the container become the video's player.
function ExpandYoutubeAndVimeo(container) {
	$("a", container).each(function () {
		var m = /(?:youtube\.com\/watch\?v=|youtu\.be\/)([\w-]+)/.exec(this.href), src = m && "https://www.youtube.com/embed/" + m[1];
		if (!m && (m = /vimeo\.com\/(\d+)/.exec(this.href))) src = "https://player.vimeo.com/video/" + m[1];
		if (src) $(this).replaceWith($("<iframe width='560' height='315' frameborder='0' allowfullscreen></iframe>").attr("src", src));
	});
}

// UserBox and CompanyBox (HtmlHelpers): the text box offers url's "name|id" lines; picking one puts its id in the hidden
// input and runs the box's onSelect script; typing in the text empties the id.
function InitUserBox(id, onSelect, url) {
	$("#" + id + "_txt").autocomplete(url).on("result", function (e, data) {
		$("#" + id).val(data[1]);
		if (onSelect) new Function(onSelect)();
	}).on("input", function () { $("#" + id).val(""); });
}

// The Dropbox, OneDrive and Box pickers (_DropboxPicker...): a file of that drive is attached as its shared link, in the
// gdFile and gdFileName fields that the upload form posts for the Google Drive picker too.
function AddCloudFile(link, drive) {
	var url = prompt(drive + " file link:");
	if (!url) return;
	var name = decodeURIComponent(url.split("?")[0].split("/").pop()) || url;
	var el = $("<div><a href='javascript:void(0)' onclick='$(this).parent().remove()'><i class='fa fa-times'></i></a> <span></span><input type='hidden' name='gdFile' /><input type='hidden' name='gdFileName' /></div>");
	el.find("span").text(name);
	el.find("[name=gdFile]").val(url);
	el.find("[name=gdFileName]").val(name);
	$(link).after(el);
}

// Cascading custom fields (CustomFields.RenderCustomFieldInput): a child list (data-parentid, its parent field's id) offers only
// the options mapped (data-parentoptionid) to the parent's current choice: the parent's list, or where none is open the
// parent's stored option (data-optionid of its editor on the ticket page). A choice no longer offered is cleared.
function FilterChildFields() {
	$("select[data-parentid]").each(function () {
		var parentId = $(this).data("parentid"), list = $("#CustomFieldValue" + parentId), editor = $("#cfEditor" + parentId);
		if (!list.length && !editor.length) return; //the parent is not on the page
		var choice = String(list.length ? list.val() : editor.data("optionid"));
		$(this).find("option[data-parentoptionid]").each(function () {
			var offered = String($(this).data("parentoptionid")) == choice;
			$(this).prop({ hidden: !offered, disabled: !offered });
		});
		if ($(this).find("option:selected").prop("disabled")) $(this).val("");
	});
}

$(function () {
	$("#tbQuery").keydown(function (e) {
		if (e.which == 13 && $(this).val()) DoSearch();
	});

	FilterChildFields();
	$(document).on("change", "select[id^=CustomFieldValue]", FilterChildFields);

	// The "More..." menu of the KB article and idea pages opens and closes from its button.
	$("#toolsbtn").click(function () { $("#toolsPopup").toggle(); });

	// A dismissed bar stays hidden for its data-expiredays (a cookie per data-name).
	$(".announcementbar").each(function () {
		var bar = $(this), name = bar.data("name"), cond = bar.data("conditionfunction");
		var show = !name || !$.cookie("announcement-" + name);
		if (show && cond) show = typeof window[cond] == "function" && window[cond]();
		bar.toggle(!!show);
	});
	$(".announcementClose").click(function () {
		var bar = $(this).closest(".announcementbar").hide();
		$.cookie("announcement-" + bar.data("name"), "1", { expires: bar.data("expiredays") || 5, path: "/" });
		return false;
	});
});
