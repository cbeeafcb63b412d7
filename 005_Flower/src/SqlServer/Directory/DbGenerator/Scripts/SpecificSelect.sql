SELECT
	ent.[Id], ent.[Name], ent.[Type], ent.[CreatedOn], ent.[UpdatedOn],
	/*--SpecificColumns--*/
FROM [dbo].[DirectoryEntry] ent
INNER JOIN [dbo].[/*--EntityName--*/] data ON ent.[Id] = data.[DirectoryEntryId]
WHERE ent.[Id] = @Id
