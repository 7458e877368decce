// The support form popup (Admin - Support widget, code 2): a click on any link of class SupportWidget opens this help
// desk's new-ticket form (Tickets/New, reduced by SimpleMaster) in a frame over the page; the script tag's optional
// data-categoryid preselects a category. A click outside the frame closes it.
(function () {
	var script = document.currentScript, src = script.src;
	var root = src.substring(0, src.lastIndexOf("/js/") + 1), categoryId = parseInt(script.getAttribute("data-categoryid")) || 0;

	function openForm() {
		var overlay = document.createElement("div");
		overlay.id = "hdSupportWidget";
		overlay.style.cssText = "position:fixed;top:0;left:0;right:0;bottom:0;z-index:99999;background:rgba(0,0,0,.5)";
		var frame = document.createElement("iframe");
		frame.src = root + "Tickets/New?SimpleMaster=1&categoryId=" + categoryId + "&ReferrerUrl=" + encodeURIComponent(location.href);
		frame.style.cssText = "display:block;margin:5% auto;width:90%;max-width:700px;height:80%;background:#fff;border:0";
		overlay.appendChild(frame);
		overlay.onclick = function (e) { if (e.target == overlay) document.body.removeChild(overlay); };
		document.body.appendChild(overlay);
		return false;
	}

	var links = document.querySelectorAll("a.SupportWidget");
	for (var i = 0; i < links.length; i++)
		links[i].onclick = openForm;
})();
