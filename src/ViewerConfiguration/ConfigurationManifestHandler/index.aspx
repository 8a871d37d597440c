<%@ Page Language="C#" Inherits="Viewer.index" %>
<!DOCTYPE html>
<html id="HtmlTag" runat="server">
<head>
    <title>Viewer</title>
</head>
<body>
</body>
</html>
