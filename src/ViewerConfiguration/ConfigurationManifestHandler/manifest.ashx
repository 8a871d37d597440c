<%@ WebHandler Language="C#" Class="Viewer.manifest" %>
