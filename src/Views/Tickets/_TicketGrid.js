// The ticket grid's own script: column sorting, row checkboxes and the bulk-actions popup (posted by the ajax form),
// the "more" rows, sub-ticket rows, one-row re-render, viewing techs, and the list page's filter pickers and saved filters.

function SortByColNum(col) {
	var cur = parseInt($.cookie("sortColNum"));
	var sortBy = (cur == col ? -col : col);
	$.post(globalRootAppUrl + "Tickets/SaveSortingCol", { colNum: Math.abs(sortBy), isDesc: sortBy < 0 }).always(function () {
		window.location.href = globalRootAppUrl + "Tickets?sortBy=" + sortBy;
	});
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
	$.getJSON(globalRootAppUrl + "Tickets/GetTechUsers", function (techs) {
		$("#selTechId").html($.map(techs, function (t) { return $("<option>").val(t.UserID).text(t.FullName)[0]; }));
	});
}

//the categories the user may see, from the search page's category picker
function LoadCategories() {
	$.get(globalRootAppUrl + "Tickets/GetCategoriesHtmlSelectForSearch", function (html) {
		$("#selCategory").html($("<div>").append($.parseHTML(html)).find("select").html());
	});
}

//the bulk action goes to every ticket of the current filter (GetMore with actionName), not just the checked rows
function SelectWholeList() {
	$("#gridForm").attr("action", globalRootAppUrl + "Tickets/GetMore?" + gridFilter);
	$("#selectWholeList").css("font-weight", "bold");
}

function LoadMoreTickets() {
	var shown = $("#tblTickets > tbody > tr").not(".subticket").length;
	$.get(globalRootAppUrl + "Tickets/GetMore?" + gridFilter, { numTicketsShown: shown }, function (html, status, xhr) {
		$("#tblTickets > tbody").append(html);
		if (xhr.getResponseHeader("HasMoreTickets") != "true") $("#btnMore").hide();
	});
}

function ShowSubtickets(link, ticketId) {
	var rows = $("tr.subticket-of-" + ticketId);
	$(link).toggleClass("fa-plus-square-o fa-minus-square-o");
	if (rows.length) return rows.toggle();
	$.get(globalRootAppUrl + "Tickets/GetSubtickets", { ticketId: ticketId }, function (html) {
		$(html).filter("tr").addClass("subticket subticket-of-" + ticketId).insertAfter($("#ticketRow" + ticketId));
	});
}

//re-renders one ticket's row (or adds it on top), as a ticket update pushed to the grid asks
function RenderTicketRow(ticketId) {
	$.post(globalRootAppUrl + "Tickets/RenderTicket", { ticketId: ticketId }, function (html) {
		var row = $(html).filter("tr"), old = $("#ticketRow" + ticketId);
		if (old.length) old.replaceWith(row);
		else $("#tblTickets > tbody").prepend(row);
	});
}

function ShowViewingTechs(ticketId, techs) {
	$("#ticketRow" + ticketId + " .techsViewing").attr("title", techs.join(", ")).toggle(techs.length > 0);
}

//saved filters: {"Filters":[{"Name":..., "Query":...}]}, each a link to the list with its query
var savedFilters = { Filters: [] };

function ShowSavedFilters() {
	$("#savedFilters").html($.map(savedFilters.Filters, function (f, i) {
		return $("<span>").append($("<a>").attr("href", globalRootAppUrl + "Tickets?" + f.Query).text(f.Name), " ",
			$("<a href='javascript:;'>x</a>").click(function () { savedFilters.Filters.splice(i, 1); StoreFilters(); }), " ")[0];
	}));
}

function StoreFilters() {
	$.post(globalRootAppUrl + "Tickets/SaveUserFilters", { json: JSON.stringify(savedFilters) }, ShowSavedFilters);
}

function SaveCurrentFilter() {
	var name = prompt("Name");
	if (!name) return;
	savedFilters.Filters.push({ Name: name, Query: $("#filterForm").serialize() });
	StoreFilters();
}

$(function () {
	HideAllBlocks();
	$("#bulk-actions-popup").hide();
	$("#tblTickets").on("change", "input.cb, #cbDelAll", function () {
		if (this.id == "cbDelAll") {
			$("#tblTickets input.cb").prop("checked", this.checked);
			$("#selectWholeList").toggle(this.checked);
		}
		var n = CheckedCount();
		$("#bulk-actions-popup").toggle(n > 0);
		$("#bulk-actions-popup li.multiple").toggle(n > 1);
	});
	$("#bulk-actions-popup a[data-dialogId]").click(function () {
		$("#bulk-actions-popup ul").hide();
		$("#" + $(this).attr("data-dialogId")).show();
	});

	if (window.gridCustomStatuses && gridCustomStatuses.length) {
		$("#selCustomStatusId").html($.map(gridCustomStatuses, function (s) { return $("<option>").val(s.StatusID).text(s.Name)[0]; }));
		$("#liCustomStatusMenuItem").show();
	}

	if (GridApp.isTech && $("#tblTickets").length) {
		$.getJSON(globalRootAppUrl + "Tickets/GetViewingTechsForAllTickets", function (list) {
			$.each(list, function (i, v) { ShowViewingTechs(v.TicketID, v.ViewingTechs); });
		});
	}

	//the list page's filter form
	if (!$("#filterForm").length) return;
	$("#filterForm").submit(function () {
		$("#noCategory").prop("disabled", ($("#categoryId").val() || []).length > 0);
	});
	if ($("#handledByUserId").length) {
		var techIds = String($("#handledByUserId").data("selected")).split(",");
		$.getJSON(globalRootAppUrl + "Tickets/GetTechUsers", function (techs) {
			$("#handledByUserId").html($.map(techs, function (t) {
				return $("<option>").val(t.UserID).text(t.FullName).prop("selected", techIds.indexOf(String(t.UserID)) > -1)[0];
			}));
		});
		var depId = String($("#fromDepartmentId").data("selected"));
		$.getJSON(globalRootAppUrl + "Tickets/GetDepartments", function (deps) {
			$("#fromDepartmentId").append($.map(deps, function (d) {
				return $("<option>").val(d.DepartmentID).text(d.Name).prop("selected", String(d.DepartmentID) == depId)[0];
			}));
		});
	}
	$.getJSON(globalRootAppUrl + "Tickets/GetUserFilters", function (json) {
		if (json && json.Filters) savedFilters = json;
		ShowSavedFilters();
	});
});

// live updates over the hub: a changed ticket's row is drawn anew, the live-chat and viewing badges follow the pushes,
// and the tech's browser notifications show
$(function () {
	if (!window.signalR) return;
	if ("Notification" in window && Notification.permission == "default") Notification.requestPermission();
	var hub = new signalR.HubConnectionBuilder().withUrl(globalRootAppUrl + "hdHub").withAutomaticReconnect().build();
	hub.on("updateTicket", function (t) { RenderTicketRow(t.TicketID); });
	hub.on("setActiveChat", function (ticketId, active) { $("#ticketRow" + ticketId + " .live-badge").toggle(active); });
	hub.on("updateViewingTechs", ShowViewingTechs);
	hub.on("browserPush", ShowBrowserPush);
	var subscribe = function () { return hub.invoke("SubscribeGrid"); };
	hub.onreconnected(subscribe);
	hub.start().then(subscribe);
});
