/*
 * Tells whether an address belongs to one of a fixed set of public free mail domains.
 */
using System;
using System.Collections.Generic;

namespace Jitbit.Utils;

public static class FreeEmailList
{
    /// <summary>
    /// Matching ignores case. Only exact domains match, so a subdomain of a listed domain gives
    /// false.
    /// </summary>
    private static readonly HashSet<string> _domains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "yahoo.com", "yahoo.co.uk", "yahoo.fr", "yahoo.de", "ymail.com", "rocketmail.com",
        "hotmail.com", "hotmail.co.uk", "hotmail.fr", "hotmail.de", "outlook.com", "live.com", "msn.com", "aol.com",
        "icloud.com", "me.com", "mac.com", "mail.com", "gmx.com", "gmx.de", "gmx.net", "web.de", "yandex.ru", "yandex.com",
        "mail.ru", "inbox.ru", "list.ru", "bk.ru", "rambler.ru", "protonmail.com", "proton.me", "zoho.com", "qq.com",
        "163.com", "126.com", "libero.it", "orange.fr", "free.fr", "t-online.de", "rediffmail.com", "tutanota.com"
    };

    /// <summary>
    /// True when the address is at a public free mail service.
    /// </summary>
    public static bool IsFreeEmail(string email)
    {
        // Takes the text after the last '@' and trims it. A null address, or one without '@',
        // gives false.
        var at = email?.LastIndexOf('@') ?? -1;
        return at >= 0 && _domains.Contains(email[(at + 1)..].Trim());
    }
}
