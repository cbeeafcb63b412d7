SELECT
	ent.[Id],
	ent.[Name],
	ent.[Type],
	ent.[CreatedOn],
	ent.[UpdatedOn],
/*--SpecificColumns--*/	ROW_NUMBER() OVER (ORDER BY /*--SortClause--*/) - 1 AS [N]
FROM [dbo].[DirectoryEntry] ent
/*--EntryDataJoin--*/
WHERE ent.[ParentId] = @ParentId /*--EntryType--*/
	AND [dbo].[HasPermission](@UserRoles, ent.[Id], 1) = 1
/*--OrderByClause--*/
