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

// UserBox and CompanyBox (HtmlHelpers): the text box offers url's "name|id" lines; picking one puts its id in the hidden
// input and runs the box's onSelect script; emptying the text empties the id.
function InitUserBox(id, onSelect, url) {
	$("#" + id + "_txt").autocomplete(url).on("result", function (e, data) {
		$("#" + id).val(data[1]);
		if (onSelect) new Function(onSelect)();
	}).on("change", function () { if (!this.value) $("#" + id).val(""); });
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
