<%@ Page Language="C#" Inherits="Asset_Relations_EditRelations" %>
<!DOCTYPE html>
<html><head><title>Asset relations</title></head>
<body>
<h1>Relations of asset <%: Request["AssetID"] %></h1>
<h2>Parents</h2>
<ul><% foreach (var relation in AssetRelationsParents) { %><li><%: relation.ParentName %> (<%: relation.TypeName %>)</li><% } %></ul>
<h2>Children</h2>
<ul><% foreach (var relation in AssetRelationsChildren) { %><li><%: relation.ChildName %> (<%: relation.TypeName %>)</li><% } %></ul>
<h2>Users</h2>
<ul><% foreach (var relation in UserRelations) { %><li><%: relation.Username %> (<%: relation.TypeName %><%: relation.Active ? "" : ", inactive" %>)</li><% } %></ul>
<h2>Asset relation types</h2>
<ul><% foreach (var type in AssetRelationTypes) { %><li><%: type.Name %></li><% } %></ul>
</body></html>
