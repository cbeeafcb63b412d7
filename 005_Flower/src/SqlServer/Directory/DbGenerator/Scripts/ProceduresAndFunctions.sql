-- Resolves a path ("/a/b") or an id ("#42"). Id is the deepest entry found on the path and Rest the
-- part of the path below it that does not exist ('' when the whole path exists).
CREATE FUNCTION [dbo].[ResolvePathOrId]
(
	@PathOrId nvarchar(MAX)
)
RETURNS @Result TABLE ([Id] bigint NULL, [Rest] nvarchar(MAX) NOT NULL)
AS
BEGIN
	DECLARE @Id bigint, @Next bigint, @Rest nvarchar(MAX), @Segment nvarchar(MAX), @Slash int;

	IF @PathOrId IS NULL
	BEGIN
		INSERT INTO @Result ([Id], [Rest]) VALUES (NULL, N'');
		RETURN;
	END

	IF LEFT(@PathOrId, 1) = N'#'
	BEGIN
		SELECT @Id = [Id] FROM [dbo].[DirectoryEntry] WHERE [Id] = TRY_CAST(SUBSTRING(@PathOrId, 2, LEN(@PathOrId)) AS bigint);
		INSERT INTO @Result ([Id], [Rest]) VALUES (@Id, N'');
		RETURN;
	END

	SELECT @Id = [Id] FROM [dbo].[DirectoryEntry] WHERE [ParentId] IS NULL;

	SET @Rest = @PathOrId;

	WHILE LEFT(@Rest, 1) = N'/'
		SET @Rest = SUBSTRING(@Rest, 2, LEN(@Rest));

	WHILE RIGHT(@Rest, 1) = N'/'
		SET @Rest = LEFT(@Rest, LEN(@Rest) - 1);

	WHILE @Rest <> N''
	BEGIN
		SET @Slash = CHARINDEX(N'/', @Rest);
		SET @Segment = CASE WHEN @Slash = 0 THEN @Rest ELSE LEFT(@Rest, @Slash - 1) END;
		SET @Next = NULL;

		SELECT @Next = [Id] FROM [dbo].[DirectoryEntry] WHERE [ParentId] = @Id AND [Name] = @Segment;

		IF @Next IS NULL
			BREAK;

		SET @Id = @Next;
		SET @Rest = CASE WHEN @Slash = 0 THEN N'' ELSE SUBSTRING(@Rest, @Slash + 1, LEN(@Rest)) END;
	END

	INSERT INTO @Result ([Id], [Rest]) VALUES (@Id, @Rest);
	RETURN;
END
GO

-- Id of the entry at a path or id; NULL when it doesn't exist.
CREATE FUNCTION [dbo].[GetEntryId]
(
	@PathOrId nvarchar(MAX)
)
RETURNS bigint
AS
BEGIN
	DECLARE @Id bigint;

	SELECT @Id = [Id] FROM [dbo].[ResolvePathOrId](@PathOrId) WHERE [Rest] = N'';

	RETURN @Id;
END
GO

-- 1 when one of the user's roles holds every bit of @Permission (Read 1, Write 2, CreateChildren 4) in the
-- entry's access control list. Roles match as in Flower.Security.PermissionCheck.RolesMatch: equal, or one
-- nested in the other. The Administrator role may do everything.
CREATE FUNCTION [dbo].[HasPermission]
(
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@Id bigint,
	@Permission int
)
RETURNS bit
AS
BEGIN
	IF EXISTS (SELECT 1 FROM @UserRoles WHERE [Value] = N'Administrator' OR LEFT([Value], 14) = N'Administrator/')
		RETURN 1;

	IF EXISTS
	(
		SELECT 1
		FROM [dbo].[AccessControlList] acl
		INNER JOIN @UserRoles r
			ON r.[Value] = acl.[Role]
			OR LEFT(r.[Value], LEN(acl.[Role]) + 1) = acl.[Role] + N'/'
			OR LEFT(acl.[Role], LEN(r.[Value]) + 1) = r.[Value] + N'/'
		WHERE acl.[DirectoryEntryId] = @Id AND acl.[Permission] & @Permission = @Permission
	)
		RETURN 1;

	RETURN 0;
END
GO

-- Path of an entry the user may read; NULL otherwise.
CREATE FUNCTION [dbo].[GetPathById]
(
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@Id bigint
)
RETURNS nvarchar(MAX)
AS
BEGIN
	DECLARE @Path nvarchar(MAX), @Name nvarchar(256), @ParentId bigint, @Current bigint;

	IF NOT EXISTS (SELECT 1 FROM [dbo].[DirectoryEntry] WHERE [Id] = @Id) OR [dbo].[HasPermission](@UserRoles, @Id, 1) = 0
		RETURN NULL;

	SET @Path = N'';
	SET @Current = @Id;

	WHILE 1 = 1
	BEGIN
		SELECT @Name = [Name], @ParentId = [ParentId] FROM [dbo].[DirectoryEntry] WHERE [Id] = @Current;

		IF @ParentId IS NULL
			BREAK;

		SET @Path = N'/' + @Name + @Path;
		SET @Current = @ParentId;
	END

	IF @Path = N''
		SET @Path = N'/';

	RETURN @Path;
END
GO

-- Resolves a parent path or id into @Id, creating the missing folders of a path.
-- RETURN 1: the path or id is not given or the id doesn't exist; 3: no CreateChildren permission where a folder is missing.
CREATE PROCEDURE [dbo].[MakePath]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@Path nvarchar(MAX),
	@Id bigint OUTPUT
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @Rest nvarchar(MAX), @Segment nvarchar(MAX), @Slash int, @Now datetime;

	SET @Now = GETDATE();

	SELECT @Id = [Id], @Rest = [Rest] FROM [dbo].[ResolvePathOrId](@Path);

	IF @Id IS NULL
		RETURN 1;

	WHILE @Rest <> N''
	BEGIN
		SET @Slash = CHARINDEX(N'/', @Rest);
		SET @Segment = CASE WHEN @Slash = 0 THEN @Rest ELSE LEFT(@Rest, @Slash - 1) END;
		SET @Rest = CASE WHEN @Slash = 0 THEN N'' ELSE SUBSTRING(@Rest, @Slash + 1, LEN(@Rest)) END;

		IF @Segment <> N''
		BEGIN
			IF [dbo].[HasPermission](@UserRoles, @Id, 4) = 0
				RETURN 3;

			INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn])
			VALUES (@Id, @Segment, 2, @Now, @Now);

			SET @Id = SCOPE_IDENTITY();
		END
	END

	RETURN 0;
END
GO

CREATE PROCEDURE [dbo].[GetAccessControlList]
	@Id bigint
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [Role], [Permission] FROM [dbo].[AccessControlList] WHERE [DirectoryEntryId] = @Id;
END
GO

CREATE PROCEDURE [dbo].[GetAccessControlLists]
	@Ids [dbo].[TBigIntSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [DirectoryEntryId], [Role], [Permission]
	FROM [dbo].[AccessControlList]
	WHERE [DirectoryEntryId] IN (SELECT [Value] FROM @Ids);
END
GO

-- Replaces the access control list of an entry.
CREATE PROCEDURE [dbo].[SaveAccessControlList]
	@DirectoryEntryId bigint,
	@AccessControlList [dbo].[TAccessControlList] READONLY
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	DELETE FROM [dbo].[AccessControlList] WHERE [DirectoryEntryId] = @DirectoryEntryId;

	INSERT INTO [dbo].[AccessControlList] ([DirectoryEntryId], [Role], [Permission])
	SELECT @DirectoryEntryId, [Role], [Permission] FROM @AccessControlList;
END
GO

CREATE PROCEDURE [dbo].[GetRoleUsers]
	@Id bigint
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [UserName] FROM [dbo].[RoleUser] WHERE [DirectoryEntryId] = @Id;
END
GO

CREATE PROCEDURE [dbo].[GetRolesUsers]
	@Ids [dbo].[TBigIntSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [DirectoryEntryId], [UserName]
	FROM [dbo].[RoleUser]
	WHERE [DirectoryEntryId] IN (SELECT [Value] FROM @Ids);
END
GO

CREATE PROCEDURE [dbo].[GetWorkflowPreferredProcessors]
	@Id bigint
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [ProcessorName] FROM [dbo].[WorkflowPreferredProcessor] WHERE [DirectoryEntryId] = @Id;
END
GO

CREATE PROCEDURE [dbo].[GetWorkflowsPreferredProcessors]
	@Ids [dbo].[TBigIntSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [DirectoryEntryId], [ProcessorName]
	FROM [dbo].[WorkflowPreferredProcessor]
	WHERE [DirectoryEntryId] IN (SELECT [Value] FROM @Ids);
END
GO

-- RETURN 1: no such entry, or the user may not read it.
CREATE PROCEDURE [dbo].[GetInfo]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@PathOrId nvarchar(MAX)
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @Id bigint;

	SET @Id = [dbo].[GetEntryId](@PathOrId);

	IF @Id IS NULL OR [dbo].[HasPermission](@UserRoles, @Id, 1) = 0
		RETURN 1;

	SELECT [Id], [Name], [Type], [CreatedOn], [UpdatedOn] FROM [dbo].[DirectoryEntry] WHERE [Id] = @Id;

	RETURN 0;
END
GO

-- Counts the children of the given types (a bit mask) that the user may read, as the children procedures list them.
CREATE PROCEDURE [dbo].[CountChildren]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@Parent nvarchar(MAX),
	@Type int
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @ParentId bigint;

	SET @ParentId = [dbo].[GetEntryId](@Parent);

	SELECT COUNT_BIG(*)
	FROM [dbo].[DirectoryEntry] ent
	WHERE ent.[ParentId] = @ParentId AND ent.[Type] & @Type <> 0
		AND [dbo].[HasPermission](@UserRoles, ent.[Id], 1) = 1;
END
GO

-- Moves an entry under another parent; missing folders of the destination path are created.
-- RETURN 1: no such entry or destination; 2: no Write permission on the entry or no CreateChildren on the destination; 3: the destination holds an entry of the same name.
CREATE PROCEDURE [dbo].[MoveDirectoryEntry]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@What nvarchar(MAX),
	@Where nvarchar(MAX)
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	DECLARE @Id bigint, @ParentId bigint, @Result int;

	SET @Id = [dbo].[GetEntryId](@What);

	IF @Id IS NULL
		RETURN 1;

	IF [dbo].[HasPermission](@UserRoles, @Id, 2) = 0
		RETURN 2;

	EXEC @Result = [dbo].[MakePath] @UserRoles, @Where, @ParentId OUTPUT;

	IF @Result = 1
		RETURN 1;

	IF @Result <> 0 OR [dbo].[HasPermission](@UserRoles, @ParentId, 4) = 0
		RETURN 2;

	IF EXISTS
	(
		SELECT 1
		FROM [dbo].[DirectoryEntry] dest
		INNER JOIN [dbo].[DirectoryEntry] ent ON ent.[Id] = @Id
		WHERE dest.[ParentId] = @ParentId AND dest.[Name] = ent.[Name] AND dest.[Id] <> @Id
	)
		RETURN 3;

	UPDATE [dbo].[DirectoryEntry] SET [ParentId] = @ParentId WHERE [Id] = @Id;

	UPDATE [dbo].[DirectoryEntry] SET [UpdatedOn] = GETDATE() WHERE [Id] = @ParentId;

	RETURN 0;
END
GO

-- 1 when the entry exists, the user may read it and it was updated after @Timestamp; 0 otherwise.
CREATE PROCEDURE [dbo].[DirectoryEntryExists]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@PathOrId nvarchar(MAX),
	@Timestamp datetime
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @Id bigint;

	SET @Id = [dbo].[GetEntryId](@PathOrId);

	SELECT CONVERT(int, CASE WHEN EXISTS
		(
			SELECT 1 FROM [dbo].[DirectoryEntry]
			WHERE [Id] = @Id AND [UpdatedOn] > @Timestamp AND [dbo].[HasPermission](@UserRoles, [Id], 1) = 1
		)
		THEN 1 ELSE 0 END);
END
GO
