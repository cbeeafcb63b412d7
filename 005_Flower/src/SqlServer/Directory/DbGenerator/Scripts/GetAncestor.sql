-- Walks up from the entry (or from the deepest existing entry of its path), the entry itself included, and
-- returns the (@N + 1)-th one whose kind is in the @TypeFilter bit mask.
-- RETURN 1: none, or the user may not read it; 2: unknown kind.
CREATE PROCEDURE [dbo].[GetAncestor/*--Info--*/]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@PathOrId nvarchar(MAX),
	@N int,
	@TypeFilter int
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @Id bigint, @Type int;

	SELECT @Id = [Id] FROM [dbo].[ResolvePathOrId](@PathOrId);

	WHILE @Id IS NOT NULL
	BEGIN
		SELECT @Type = [Type] FROM [dbo].[DirectoryEntry] WHERE [Id] = @Id;

		IF @Type & @TypeFilter <> 0
		BEGIN
			IF @N = 0
				BREAK;

			SET @N = @N - 1;
		END

		SELECT @Id = [ParentId] FROM [dbo].[DirectoryEntry] WHERE [Id] = @Id;
	END

	IF @Id IS NULL OR [dbo].[HasPermission](@UserRoles, @Id, 1) = 0
		RETURN 1;

	BEGIN
/*--ResultSelect--*/
	END

	RETURN 0;
END
GO
