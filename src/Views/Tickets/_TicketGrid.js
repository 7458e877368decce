// The ticket grid's own script: column sorting, row checkboxes and the bulk-actions popup (posted by the ajax form).

function SortByColNum(col) {
	var cur = parseInt($.cookie("sortColNum"));
	window.location.href = globalRootAppUrl + "Tickets?sortBy=" + (cur == col ? -col : col);
}

function SetAction(name) {
	$("#actionName").val(name);
}

function SubmitAction(name, confirmText) {
	if (confirmText && !confirm(confirmText)) return;
	SetAction(name);
	$("#gridForm").submit();
}

function HideAllBlocks() {
	$("#bulk-actions-popup > div").hide();
	$("#bulk-actions-popup ul").show();
}

function UncheckAll() {
	window.location.reload();
}

function CheckedCount() {
	return $("#tblTickets input.cb:checked").length;
}

function DeleteSeletedTickets() { SubmitAction("delete", "Delete the selected tickets?"); }
function UndeleteSeletedTickets() { SubmitAction("undelete"); }
function SpamSeletedTickets() { SubmitAction("spam", "Mark the selected tickets as spam?"); }
function TakeoverSelected() { SubmitAction("takeover"); }
function MergeSelected() { SubmitAction("merge", "Merge the selected tickets?"); }
function LinkSelected() { SubmitAction("link"); }
function OnChangeTech() { SetAction("assign"); }
function OnChangeDue() { SetAction("duedate"); }
function OnChangeTag(what) { SetAction("tag" + what); }
function OnClose() { SetAction("close"); }
function OnReply() { SetAction("reply"); }
function OnChangePriority() { SetAction("priority"); }
function OnChangeCategory() { SetAction("category"); }
function OnChangeCustomStatus() { SetAction("customstatus"); }

function PrintSeletedTickets() {
	var ids = $("#tblTickets input.cb:checked").map(function () { return "ids=" + $(this).data("ticketid"); }).get();
	window.open(globalRootAppUrl + "Ticket/PrintMultiple?" + ids.join("&"));
}

function LoadTechs() {
	$.post(globalRootAppUrl + "Ticket/GetTechsForCategory", { categoryId: 0 }, function (techs) {
		$("#selTechId").html($.map(techs, function (t) { return $("<option>").val(t.UserID).text(t.FullName)[0]; }));
	});
}

function LoadCategories() {
	$.getJSON(globalRootAppUrl + "api/Categories", function (cats) {
		$("#selCategory").html($.map(cats, function (c) { return $("<option>").val(c.CategoryID).text(c.NameWithSection || c.Name)[0]; }));
	});
}

$(function () {
	HideAllBlocks();
	$("#bulk-actions-popup").hide();
	$("#tblTickets").on("change", "input.cb, #cbDelAll", function () {
		if (this.id == "cbDelAll") $("#tblTickets input.cb").prop("checked", this.checked);
		var n = CheckedCount();
		$("#bulk-actions-popup").toggle(n > 0);
		$("#bulk-actions-popup li.multiple").toggle(n > 1);
	});
	$("#bulk-actions-popup a[data-dialogId]").click(function () {
		$("#bulk-actions-popup ul").hide();
		$("#" + $(this).attr("data-dialogId")).show();
	});
});

// live updates over the hub: a changed ticket's row is drawn anew (a deleted one leaves), the live-chat and viewing
// badges follow the pushes, and the tech's browser notifications show
$(function () {
	if (!window.signalR) return;
	if ("Notification" in window && Notification.permission == "default") Notification.requestPermission();
	var hub = new signalR.HubConnectionBuilder().withUrl(globalRootAppUrl + "hdHub").withAutomaticReconnect().build();
	var viewing = function (ticketId, names) { $("#ticketRow" + ticketId + " .techsViewing").toggle(names.length > 0).attr("title", names.join(", ")); };
	hub.on("updateTicket", function (t) {
		var row = $("#ticketRow" + t.TicketID);
		if (t.StatusID == -1) row.remove();
		else if (row.length) $.post(globalRootAppUrl + "Tickets/RenderTicket", { ticketId: t.TicketID }, function (html) { if ($.trim(html)) row.replaceWith(html); });
	});
	hub.on("setActiveChat", function (ticketId, active) { $("#ticketRow" + ticketId + " .live-badge").toggle(active); });
	hub.on("updateViewingTechs", viewing);
	hub.on("browserPush", ShowBrowserPush);
	var subscribe = function () { return hub.invoke("SubscribeGrid"); };
	hub.onreconnected(subscribe);
	hub.start().then(subscribe).then(function () {
		$.getJSON(globalRootAppUrl + "Tickets/GetViewingTechsForAllTickets", function (list) { $.each(list, function (i, v) { viewing(v.TicketID, v.ViewingTechs); }); });
	});
});
