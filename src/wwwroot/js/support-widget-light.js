// The lightweight chat widget (Admin - Support widget, code 1): a button at the bottom of the page that embeds it opens
// this help desk's Widget/NewWidget in a frame above it. The page's optional hdWidget object sets position ("right" or
// "left"), bgColor, fgColor, borderColor, categoryId, hideCategory, autoShow (seconds) and email;
// _hdWidget.toggleWidget() opens or closes it.
(function () {
	var s = window.hdWidget || {}, src = document.currentScript.src;
	var root = src.substring(0, src.lastIndexOf("/js/") + 1), side = s.position == "left" ? "left" : "right";
	var bg = s.bgColor || "#4c5b6b", fg = s.fgColor || "#ffffff", border = s.borderColor || "#fff";
	var frame = null;

	var button = document.createElement("a");
	button.href = "javascript:void(0)";
	button.id = "hdWidgetButton";
	button.innerHTML = "&#128172;";
	button.style.cssText = "position:fixed;bottom:20px;" + side + ":20px;z-index:99999;width:50px;height:50px;line-height:50px;text-align:center;"
		+ "font-size:24px;text-decoration:none;border-radius:50%;background:" + bg + ";color:" + fg + ";border:2px solid " + border;
	document.body.appendChild(button);

	function toggleWidget() {
		if (!frame) {
			frame = document.createElement("iframe");
			frame.id = "hdWidgetFrame";
			frame.src = root + "Widget/NewWidget?categoryId=" + (parseInt(s.categoryId) || 0) + "&hideCategory=" + (s.hideCategory || 0)
				+ "&email=" + encodeURIComponent(s.email || "") + "&ReferrerUrl=" + encodeURIComponent(location.href);
			frame.style.cssText = "position:fixed;bottom:80px;" + side + ":20px;z-index:99999;width:360px;height:480px;max-height:80%;background:#fff;border:2px solid " + bg;
			document.body.appendChild(frame);
		}
		else
			frame.style.display = frame.style.display == "none" ? "" : "none";
	}

	button.onclick = toggleWidget;
	window._hdWidget = { toggleWidget: toggleWidget };
	if (s.autoShow > 0)
		setTimeout(function () { if (!frame) toggleWidget(); }, s.autoShow * 1000);
})();
