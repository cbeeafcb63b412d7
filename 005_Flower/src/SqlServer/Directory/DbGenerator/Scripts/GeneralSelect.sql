SELECT ent.[Id], ent.[Name], ent.[Type], ent.[CreatedOn], ent.[UpdatedOn]
FROM [dbo].[DirectoryEntry] ent
WHERE ent.[Id] = @Id
