-- Reads an entry with the fields of its kind. RETURN 1: no such entry, or the user may not read it; 2: unknown kind.
CREATE PROCEDURE [dbo].[GetDirectoryEntry]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@PathOrId nvarchar(MAX)
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @Id bigint, @Type int;

	SET @Id = [dbo].[GetEntryId](@PathOrId);

	IF @Id IS NULL OR [dbo].[HasPermission](@UserRoles, @Id, 1) = 0
		RETURN 1;

	SELECT @Type = [Type] FROM [dbo].[DirectoryEntry] WHERE [Id] = @Id;
/*--SpecificSelects--*/

	RETURN 0;
END
GO
