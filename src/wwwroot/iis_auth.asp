<%@ Language="VBScript" %>
<%
' Windows sign-in for the help desk (Admin > Auto-login > iis_auth.asp). Put this file on an IIS site with Windows
' authentication on and anonymous access off. It takes the signed-in Windows user (DOMAIN\name, as the Active Directory
' sync stores usernames), reads the user's email from Active Directory and sends the browser to the help desk's
' User/AutoLogin link, signed as the help desk signs it: MD5 of username + email + shared secret + day + month (UTC).
Const HelpdeskUrl = "https://helpdesk.example.com/" ' the help desk's address
Const SharedSecret = ""                              ' the shared secret of the help desk's general settings

Dim username, email, nt, utc, hash
username = Request.ServerVariables("LOGON_USER")
If username = "" Then
	Response.Status = "401 Unauthorized"
	Response.End
End If

email = ""
On Error Resume Next
Set nt = CreateObject("NameTranslate")
nt.Init 3, ""
nt.Set 3, username
email = GetObject("LDAP://" & nt.Get(1)).Get("mail")
On Error GoTo 0

Set utc = CreateObject("WbemScripting.SWbemDateTime")
utc.SetVarDate Now, True
hash = MD5(username & email & SharedSecret & Right("0" & Day(utc.GetVarDate(False)), 2) & Right("0" & Month(utc.GetVarDate(False)), 2))

Response.Redirect HelpdeskUrl & "User/AutoLogin?username=" & Server.URLEncode(username) & "&email=" & Server.URLEncode(email) & "&userHash=" & hash & "&ReturnUrl=" & Server.URLEncode(Request.QueryString("ReturnUrl"))

Function MD5(text)
	Dim bytes, i
	bytes = CreateObject("System.Security.Cryptography.MD5CryptoServiceProvider").ComputeHash_2(CreateObject("System.Text.UTF8Encoding").GetBytes_4(text))
	For i = 1 To LenB(bytes)
		MD5 = MD5 & LCase(Right("0" & Hex(AscB(MidB(bytes, i, 1))), 2))
	Next
End Function
%>
