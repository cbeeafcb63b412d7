-- Removes an entry with everything below it. RETURN 1: no such entry; 2: no Write permission on it (or it is the root).
CREATE PROCEDURE [dbo].[RemoveDirectoryEntry]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@PathOrId nvarchar(MAX)
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	DECLARE @Id bigint, @EntryId bigint, @Type int;
	DECLARE @Entries TABLE ([Id] bigint NOT NULL PRIMARY KEY, [Type] int NOT NULL);

	SET @Id = [dbo].[GetEntryId](@PathOrId);

	IF @Id IS NULL
		RETURN 1;

	IF [dbo].[HasPermission](@UserRoles, @Id, 2) = 0 OR EXISTS (SELECT 1 FROM [dbo].[DirectoryEntry] WHERE [Id] = @Id AND [ParentId] IS NULL)
		RETURN 2;

	WITH [Subtree] AS
	(
		SELECT [Id], [Type] FROM [dbo].[DirectoryEntry] WHERE [Id] = @Id
		UNION ALL
		SELECT ent.[Id], ent.[Type] FROM [dbo].[DirectoryEntry] ent INNER JOIN [Subtree] s ON ent.[ParentId] = s.[Id]
	)
	INSERT INTO @Entries ([Id], [Type])
	SELECT [Id], [Type] FROM [Subtree]
	OPTION (MAXRECURSION 0);

	DECLARE EntriesCursor CURSOR LOCAL FAST_FORWARD FOR SELECT [Id], [Type] FROM @Entries;

	OPEN EntriesCursor;

	FETCH NEXT FROM EntriesCursor INTO @EntryId, @Type;

	WHILE @@FETCH_STATUS = 0
	BEGIN
/*--SpecificDeletes--*/
		FETCH NEXT FROM EntriesCursor INTO @EntryId, @Type;
	END

	CLOSE EntriesCursor;
	DEALLOCATE EntriesCursor;

	DELETE FROM [dbo].[AccessControlList] WHERE [DirectoryEntryId] IN (SELECT [Id] FROM @Entries);

	DELETE FROM [dbo].[DirectoryEntry] WHERE [Id] IN (SELECT [Id] FROM @Entries);

	RETURN 0;
END
GO
