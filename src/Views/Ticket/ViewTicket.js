// The ticket page's own script: the sidebar's editors (_TicketDetails), the toolbar, replies, attachments, related tickets,
// subscribers, the time-spent timer and the live comment refresh. HDApp (set by the page) holds the ticket's id and category.

function TicketUrl(action) {
	return globalRootAppUrl + "Ticket/" + action;
}

function Post(action, data, done) {
	return $.post(TicketUrl(action), $.extend({ ticketId: HDApp.TicketId }, data), done);
}

// Actions answering with the trial page's script (the trial gate) or with JSON.
function PostScript(action, data) {
	return $.post(TicketUrl(action), $.extend({ ticketId: HDApp.TicketId }, data), null, "script");
}

// sidebar

function ToggleEditor(el, show, focus) {
	var td = $(el).closest("td");
	td.find(".editor").toggle(show);
	td.find(".info, .editButton").toggle(!show);
	if (focus) td.find(".editor input:first").focus();
}

function GetCategories() {
	$("#changeCategory").load(TicketUrl("GetCategoriesHtmlSelect?categoryId=" + HDApp.CategoryId));
}

function SaveCategory() {
	var categoryId = $("#changeCategory select").val();
	$.get(TicketUrl("LostFieldsCheck"), { fromCategoryId: HDApp.CategoryId, toCategoryId: categoryId }, function (lost) {
		if (lost == "True" && !confirm("Some custom field values will be lost. Continue?")) return;
		PostScript("ChangeCategory", { categoryId: categoryId });
	});
}

function SaveSubmitter() {
	PostScript("SaveSubmitter", { userId: $("#txtUsers").val() || 0 });
}

function GetTechs(categoryId) {
	$.post(TicketUrl("GetTechsForCategory"), { categoryId: categoryId }, function (techs) {
		var current = $("#lnkAssignedTo").data("userid");
		$("#selTechId").html("<option value='0'>-</option>").append($.map(techs, function (t) {
			return $("<option>").val(t.UserID).text(t.FullName + " (" + t.TicketsAssigned + ")").prop("selected", t.UserID == current)[0];
		}));
	});
}

function ShowAssignee(a) {
	$("#lnkAssignedTo").data("userid", a.userId).attr("href", globalRootAppUrl + "User/View/" + a.userId).text(a.name || "");
}

function SaveAssignee() {
	var userId = $("#selTechId").val();
	if (userId == 0)
		Post("RemoveAssignee", {}, function () { Post("GetAssignee", {}, ShowAssignee); });
	else
		Post("SaveAssignee", { userId: userId }, function (a) { if (a.userId) ShowAssignee(a); });
}

function AddSecondaryAssignee(tagId, tagName) { Post("AddSecondaryAssignee", { tagId: tagId, tagName: tagName }); }
function RemoveSecondaryAssignee(tagId) { Post("RemoveSecondaryAssignee", { tagId: tagId }); }

function SaveTicketDate() {
	Post("SaveTicketDate", { date: $("#txTicketDate").val() }, function (r) {
		if (r.error) alert(r.error); else $("#lblTicketDate").text(r.date);
	});
}

function SaveStartDate() {
	Post("SaveStartDate", { date: $("#txStartDate").val() }, function (r) { $("#lblStartDate").text(r.date); });
}

function SaveDueDate() { PostScript("SaveDueDate", { date: $("#txDueDate").val() }); }
function ClearDueDate() { PostScript("SaveDueDate", { date: "" }); }
function SaveCloseDate() { PostScript("SaveCloseDate", { date: $("#txCloseDate").val() }); }

function SaveTime() {
	Post("SaveTime", { time: $("#txtTimeSpent").val() }, function (r) {
		$("#lblTimeSpent").text(r.text);
		HDApp.TimeSpent = r.text.split(":").reduce(function (s, p) { return s * 60 + (parseInt(p) || 0); }, 0);
	});
}

function AddTag(tagId, tagName) { Post("AddTag", { tagId: tagId, tagName: tagName }); }
function RemoveTag(tagId) { Post("RemoveTag", { tagId: tagId }); }

function RemoveBadge(ticketId) {
	$.post(TicketUrl("RemoveBadge"), { ticketId: ticketId }, function () { $("#ticketStatus .badge").remove(); });
}

function ShowOriginDetails() {
	var fileId = $("#divOrigin").data("originalemailfileid");
	if (fileId) $("#divOrigin").html($("<a>").attr("href", globalRootAppUrl + "File/Get/" + fileId).text("OriginalEmail.eml"));
	$("#divOrigin").toggle();
}

// custom fields (_TicketCustomFields)

function EditCustomField(fieldId, type, value, parentFieldId) {
	$.post(TicketUrl("CustomFieldInput"), { fieldId: fieldId, value: value, type: type, parentFieldId: parentFieldId }, function (html) {
		$("#cfEditor" + fieldId).html(html).append(" <button type='button' class='graybutton' onclick='SaveCustomField(" + fieldId + ")'>OK</button>").show();
		FilterChildFields();
	});
}

function SaveCustomField(fieldId) {
	var input = $("#cfEditor" + fieldId).find("input, select, textarea").first();
	var value = input.is(":checkbox") ? input.prop("checked") : input.val();
	Post("SaveCustomFieldValue", { fieldId: fieldId, value: value }, RefreshCustomFields);
}

function RefreshCustomFields() {
	$("#TicketCustomFields").load(TicketUrl("RefreshCustomFields?ticketId=" + HDApp.TicketId + "&categoryId=" + HDApp.CategoryId));
}

// toolbar and header

function EditSubject() {
	var subject = prompt(LangString("Subject", "Subject"), $("#stickyHeader h3 a").first().text());
	if (subject) Post("EditSubject", { subject: subject }, function () { location.reload(); });
}

// TakeOver, Reopen and Undelete answer with the toolbar; the sidebar changes too, so the page is read again
function TicketAction(action) {
	Post(action, {}, function () { location.reload(); });
}

function ChangeStatus(statusId) {
	Post("ChangeStatus", { newStatusId: statusId }, function (html) {
		$("#divToolbar").html(html);
		$.get(TicketUrl("GetStatusInfo"), { statusId: statusId }, function (s) {
			$("#ticketStatus").contents().first().replaceWith(s.Name + " ");
			if (s.StopTimeSpent) StopTimeSpentTimer();
		});
	});
}

function DeleteTicket() {
	if (confirm(LangString("AreYouSure", "Are you sure?")))
		Post("DeleteTicket", {}, function () { location.href = globalRootAppUrl; });
}

function MarkSpam() {
	if (!confirm(LangString("AreYouSure", "Are you sure?"))) return;
	Post("MarkSpam", {}, function (r) {
		if (r.error) alert(r.error); else location.href = r.redirect;
	});
}

function SharePopup() {
	$("#divSharePopup").remove();
	$("<div id='divSharePopup' class='outerroundedbox'></div>").appendTo("body").load(TicketUrl("SharePopup/" + HDApp.TicketId), function () { $(this).modal(); });
}

function RelateTicket() {
	var otherId = parseInt($("#txtOtherTicketId").val()), action = $("#selRelate").val();
	if (!otherId || otherId == HDApp.TicketId) return alert(LangString("NotFound", "Not found"));
	$.get(TicketUrl("CheckTicketExists/" + otherId), function (exists) {
		if (exists != "True") return alert(LangString("NotFound", "Not found") + ": #" + otherId);
		var data = {
			Link: { duplicateId: otherId, primaryId: HDApp.TicketId },
			Merge: { duplicateId: otherId, primaryId: HDApp.TicketId },
			CloseDuplicate: { duplicateId: HDApp.TicketId, primaryId: otherId },
			ConvertToComment: { ticketId: HDApp.TicketId, ticketToId: otherId },
			AddSubTicket: { parentId: HDApp.TicketId, childId: otherId }
		}[action];
		$.post(TicketUrl(action), data, function () {
			location.href = globalRootAppUrl + "Ticket/" + (action == "ConvertToComment" || action == "CloseDuplicate" ? otherId : HDApp.TicketId);
		});
	});
}

function CopyTicket() {
	location.href = TicketUrl("CopyTicket?ticketId=" + HDApp.TicketId + "&selCategory=" + $("#spanCopyCategory select").val());
}

function DeleteRelated(action, linkedTicketId) {
	Post(action, { linkedTicketId: linkedTicketId }, function () { location.reload(); });
}

// subscribers

function AddSubscriber(userId) {
	if (userId) Post("AddSubscriber", { userId: userId }, function () { location.reload(); });
}

function AddSubscriberByEmail() {
	Post("AddSubscriberByEmail", { email: $("#subscriberEmail").val() }, function (r) {
		if (r.UserID) location.reload(); else alert(LangString("NotFound", "Not found"));
	});
}

function RemoveSubscriber(userId) {
	Post("RemoveSubscriber", { userId: userId }, function () { location.reload(); });
}

// replies and attachments (_TicketCommentList)

function EditComment(commentId, ticketId) {
	location.href = TicketUrl("EditComment?id=" + commentId + "&ticketId=" + ticketId);
}

function DeleteComment(commentId) {
	if (confirm(LangString("AreYouSure", "Are you sure?")))
		Post("DeleteComment", { commentId: commentId }, function () { $("#comment" + commentId).remove(); });
}

function MoveComment(commentId) {
	var toId = parseInt(prompt(LangString("Ticket", "Ticket") + " #"));
	if (toId) $.post(TicketUrl("MoveComment"), { ticketId: toId, commentId: commentId }, function () { $("#comment" + commentId).remove(); });
}

function DeleteAttachment(fileId, el) {
	if (confirm(LangString("AreYouSure", "Are you sure?")))
		$.post(TicketUrl("DeleteAttachment"), { fileId: fileId }, function () { $(el).parent().remove(); });
}

// recipients and mentions: typing @ in the reply opens the user box (#mention); a picked user goes in as cbSubs<userId>, an address
// typed there (Enter) as cbSubs0; AddComment subscribes and mails them, and the reply reads "@name"

var mentionAt = -1;

function AddReplyRecipient(name, field, value) {
	var reply = $("#tbNewComment"), text = reply.val();
	if (mentionAt >= 0) reply.val(text.slice(0, mentionAt) + "@" + name + " " + text.slice(mentionAt + 1));
	$("<span class='tag'></span>").text(name + " ").append($("<input type='hidden' />").attr("name", field).val(value))
		.append($("<a href='javascript:void(0)'>x</a>").click(function () { $(this).parent().remove(); })).appendTo("#replyRecipients");
	CloseMention();
}

function CloseMention() {
	$("#mention").hide().find("input").val("");
	$("#tbNewComment").focus();
	mentionAt = -1;
}

function LangString(name, fallback) {
	return (window._langStrings && _langStrings[name]) || fallback;
}

// the time spent on the ticket while a tech has it open, added to the ticket when the page is left

var timeSpentTimer, timerSeconds = 0;

function StopTimeSpentTimer() {
	clearInterval(timeSpentTimer);
	timerSeconds = 0;
}

function SaveTimer() {
	if (timerSeconds > 0)
		navigator.sendBeacon(TicketUrl("AddTime?ticketId=" + HDApp.TicketId + "&seconds=" + timerSeconds));
	timerSeconds = 0;
}

function FormatSeconds(s) {
	return [Math.floor(s / 3600), Math.floor(s / 60) % 60, s % 60].map(function (n) { return (n < 10 ? "0" : "") + n; }).join(":");
}

// live comment refresh: the hub pushes "newComment" to the ticket's viewers; after a reconnect the missed ones are asked for

function RenderNewComment(comment) {
	if ($("#comment" + comment.CommentID).length) return;
	$.ajax({ url: TicketUrl("RenderComment"), type: "POST", contentType: "application/json", data: JSON.stringify({ model: comment }) })
		.done(function (html) { // newest first: before the first older one on the page
			var older = $("#comments .comment").filter(function () { return parseInt(this.id.substr(7)) < comment.CommentID; }).first();
			if (older.length) older.before(html); else $("#comments").append(html);
		});
}

function LatestCommentId() {
	return parseInt(($("#comments .comment").first().attr("id") || "comment0").substr(7));
}

function GetCommentsSince() {
	$.get(TicketUrl("GetCommentsSince"), { ticketId: HDApp.TicketId, latestCommentId: LatestCommentId(), signalrConnectionId: HDApp.Hub.connectionId });
}

function StartLiveRefresh() {
	var hub = HDApp.Hub = new signalR.HubConnectionBuilder().withUrl(globalRootAppUrl + "hdHub").withAutomaticReconnect().build();
	var subscribe = function () { return hub.invoke("SubscribeTicket", HDApp.TicketId, null, HDApp.IsTech); };
	hub.on("newComment", RenderNewComment);
	// the live-chat badge, the other techs viewing this ticket, the other side typing and the browser notifications
	hub.on("setActiveChat", function (ticketId, active) { if (ticketId == HDApp.TicketId) $(".activeChat").toggle(active); });
	hub.on("updateViewingTechs", function (ticketId, names) {
		names = $.grep(names, function (n) { return n != HDApp.UserName; });
		$(".techsViewingUsernames").text(names.join(", "));
		$(".techsViewingContainer").toggle(names.length > 0);
	});
	hub.on("startTyping", function (name) { if (name != HDApp.UserName) $("#typingIndicator").text(name + " ..."); });
	hub.on("stopTyping", function () { $("#typingIndicator").text(""); });
	hub.on("browserPush", ShowBrowserPush);
	hub.onreconnected(function () { subscribe().then(GetCommentsSince); });
	hub.start().then(subscribe);
}

var typingTimer = null;

function StopTyping() {
	if (typingTimer && HDApp.Hub) HDApp.Hub.invoke("StopTyping", HDApp.TicketId, HDApp.UserName);
	clearTimeout(typingTimer);
	typingTimer = null;
}

$(function () {
	$("#tbNewComment").on("input", function () {
		if (!typingTimer && HDApp.Hub) HDApp.Hub.invoke("StartTyping", HDApp.TicketId, HDApp.UserName);
		clearTimeout(typingTimer);
		typingTimer = setTimeout(StopTyping, 3000);
	});
	$("#tbNewComment").on("input", function (e) {
		var at = this.selectionStart - 1;
		if (e.originalEvent && e.originalEvent.data == "@" && (at == 0 || /\s/.test(this.value.charAt(at - 1)))) {
			mentionAt = at;
			$("#mention").show().find("input:text").focus();
		}
	});
	$("#mentionUserId_txt").keydown(function (e) {
		if (e.which == 13 && this.value.trim()) AddReplyRecipient(this.value.trim(), "cbSubs0", this.value.trim());
		else if (e.which == 27) CloseMention();
		return e.which != 13;
	});
	// the reply goes by ajax (AddComment answers with the comment's JSON, or nothing for an empty reply)
	$("#replyForm").submit(function () {
		StopTyping();
		$.post(this.action, $(this).serialize(), function (r) { if (r && r.CommentID) location.reload(); });
		return false;
	});
	$(".scrollToTop").click(function () { window.scrollTo(0, 0); });
	$("#stickyHeader h3 a").first().attr("title", "double-click to edit").dblclick(EditSubject);
	// the submitter's other tickets under the user card (_UserToolTip), the company's in the company one
	$(document).on("mouseenter", ".uPopup", function () {
		var box = $("#userTickets").length ? $("#userTickets") : $("<div id='userTickets'></div>").appendTo("#userToolTip");
		box.empty();
		if (this.id == "lnkFrom") box.load(TicketUrl("GetTicketsFromUser"), { ticketid: HDApp.TicketId, userid: $(this).data("userid") });
	});
	$("#lnkFromCompany").hover(function () {
		$("#companyToolTip").load(TicketUrl("GetTicketsFromUser"), { ticketid: HDApp.TicketId, userid: $("#lnkFrom").data("userid"), companyId: $(this).data("userid") }).show();
	}, function () { $("#companyToolTip").hide(); });
	if (HDApp.AutoTimer) {
		timeSpentTimer = setInterval(function () { $("#lblTimeSpent").text(FormatSeconds(HDApp.TimeSpent + ++timerSeconds)); }, 1000);
		$(window).on("pagehide", SaveTimer);
	}
	if (window.signalR) StartLiveRefresh();
});
