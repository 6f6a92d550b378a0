<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AddUser.aspx.cs" Inherits="WebAjax.AddUser" %>
<!DOCTYPE html>
<html>
<head>
    <title>AddUser</title>
</head>
<body>
    <form id="form1" runat="server">
        <input type="text" id="cateName" />
        <input type="text" id="empId" />
        <input type="button" id="addCategory" value="addCategory" onclick="WebAjax.AddUser.addCategory_click(document.getElementById('cateName').value, document.getElementById('empId').value, function (answer) { document.getElementById('answer').textContent = answer; });" />
        <span id="answer"></span>
    </form>
</body>
</html>
