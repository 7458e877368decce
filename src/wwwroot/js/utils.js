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

function IsIE() {
	return /MSIE |Trident\//.test(navigator.userAgent);
}

function isDarkMode() {
	return window.matchMedia && window.matchMedia("(prefers-color-scheme: dark)").matches;
}

// Html.UserBox and Html.CompanyBox: the text input "<id>_txt" suggests from url; a pick puts its id into the hidden input
// "<id>" and runs the page's script; clearing the text clears the id.
function InitUserBox(id, onSelect, url) {
	$("#" + id + "_txt").autocomplete(url).on("result", function (e, data) {
		$("#" + id).val(data[1]).change();
		if (onSelect) eval(onSelect);
	}).on("change", function () {
		if (!this.value) $("#" + id).val("");
	});
}

// Drag-and-drop order of the admin lists: the list's children carry data-id; after a drag that changed the order, the ids
// in their new order are posted to url as name[] (e.g. categories[]=3&categories[]=1).
function SortableList(list, url, name) {
	var dragged = null, before = "";
	var order = function () { return $(list).children().map(function () { return $(this).data("id"); }).get(); };
	$(list).children().attr("draggable", "true").on("dragstart", function (e) {
		dragged = this;
		before = order().join();
		e.originalEvent.dataTransfer.setData("text/plain", "");
	}).on("dragover", function (e) {
		if (!dragged || dragged == this) return;
		e.preventDefault();
		if ($(dragged).index() < $(this).index()) $(this).after(dragged); else $(this).before(dragged);
	}).on("drop", function (e) {
		e.preventDefault();
	}).on("dragend", function () {
		var ids = order(), data = {};
		dragged = null;
		if (ids.join() == before) return;
		data[name] = ids;
		$.post(url, data);
	});
}

$(function () {
	$("#tbQuery").keydown(function (e) {
		if (e.which == 13 && $(this).val()) DoSearch();
	});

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
