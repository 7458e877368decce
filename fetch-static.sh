#!/usr/bin/env bash
# Fetches the third-party static files the layout and views link from the npm registry into src/wwwroot (kept out of git).
set -euo pipefail
cd "$(dirname "$0")/src/wwwroot"
pkgs="jquery@3.7.1 @microsoft/signalr@10.0.0 font-awesome@4.7.0 @fontsource/open-sans@5.3.0 jquery.cookie@1.4.1 jquery-ajax-unobtrusive@3.2.6 jquery-tooltipster@3.3.0 jquery-tags-input@1.3.5 jquery-validation@1.22.1 sortablejs@1.15.7 simplelightbox@2.14.3 jquery-ui@1.14.2 jquery-ui-multiselect-widget@3.0.1 sorttable@1.0.2 tablesorter@2.32.0 echarts@6.1.0"
[ "$(cat .npm-fetched 2>/dev/null)" = "$pkgs" ] && exit 0
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
for p in $pkgs; do
	d="$tmp/${p%@*}"; mkdir -p "$d"
	tar xzf "$tmp/$(cd "$tmp" && npm pack "$p" --silent | tail -1)" -C "$d" --strip-components=1
done
mkdir -p Scripts/dist/browser fonts/css fonts/fonts fonts/files js
cp "$tmp/jquery/dist/jquery.min.js" Scripts/
cp "$tmp/@microsoft/signalr/dist/browser/signalr.min.js" Scripts/dist/browser/
cp "$tmp/font-awesome/css/font-awesome.min.css" fonts/css/
cp "$tmp"/font-awesome/fonts/* fonts/fonts/
cat "$tmp/@fontsource/open-sans/400.css" "$tmp/@fontsource/open-sans/600.css" > fonts/opensans.css
cp "$tmp"/@fontsource/open-sans/files/open-sans-*-[46]00-normal.woff* fonts/files/
cp "$tmp/jquery.cookie/jquery.cookie.js" "$tmp/jquery-ajax-unobtrusive/dist/jquery.unobtrusive-ajax.min.js" \
	"$tmp/jquery-tooltipster/js/jquery.tooltipster.min.js" "$tmp/jquery-tooltipster/css/tooltipster.css" \
	"$tmp/jquery-tags-input/src/jquery.tagsinput.css" "$tmp/jquery-validation/dist/jquery.validate.min.js" js/
cp "$tmp/sortablejs/Sortable.min.js" "$tmp/echarts/dist/echarts.common.min.js" Scripts/
cp "$tmp/sorttable/sorttable.js" "$tmp/tablesorter/dist/js/jquery.tablesorter.js" js/
cp "$tmp/simplelightbox/dist/simple-lightbox.jquery.min.js" js/simple-lightbox.min.js
cp "$tmp/simplelightbox/dist/simple-lightbox.min.css" js/simplelightbox.min.css
# jQuery UI: only the widget factory, :data selector and position utility that the multiselect widget needs (its full build would replace the
# project's own autocomplete)
(cd "$tmp/jquery-ui/ui" && cat version.js jquery-patch.js data.js keycode.js unique-id.js widget.js position.js) > js/jquery-ui.min.js
cp "$tmp/jquery-ui/dist/themes/base/jquery-ui.min.css" js/
mkdir -p js/images && cp "$tmp"/jquery-ui/dist/themes/base/images/* js/images/
cp "$tmp/jquery-ui-multiselect-widget/src/jquery.multiselect.js" js/jquery.multiselect.min.js
cp "$tmp/jquery-ui-multiselect-widget/css/jquery.multiselect.css" js/
echo "$pkgs" > .npm-fetched
