-- Saves a /*--EntryName--*/. A NULL @PathOrId creates a new entry under @Parent, otherwise the entry is updated
-- (and moved when @Parent names another parent). @NewId returns the entry's id.
-- RETURN 1: the parent doesn't exist; 2: the entry doesn't exist; 3: access denied; 4: the parent holds an entry of the same name.
CREATE PROCEDURE [dbo].[Save/*--EntryName--*/]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@Parent nvarchar(MAX),
	@PathOrId nvarchar(MAX),
	@Name nvarchar(256),
/*--AdditionalArgs--*/
	@NewId bigint OUTPUT
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	DECLARE @Result int, @ParentId bigint, @NewParentId bigint, @Now datetime;

	SET @Now = GETDATE();

	IF @PathOrId IS NULL
	BEGIN
		EXEC @Result = [dbo].[MakePath] @UserRoles, @Parent, @ParentId OUTPUT;

		IF @Result <> 0
			RETURN @Result;

		IF [dbo].[HasPermission](@UserRoles, @ParentId, 4) = 0
			RETURN 3;

		IF EXISTS (SELECT 1 FROM [dbo].[DirectoryEntry] WHERE [ParentId] = @ParentId AND [Name] = @Name)
			RETURN 4;

		-- An entry saved without a name is named after its id.
		INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn])
		VALUES (@ParentId, ISNULL(@Name, CONVERT(nvarchar(36), NEWID())), /*--DirectoryEntryType--*/, @Now, @Now);

		SET @NewId = SCOPE_IDENTITY();

		IF @Name IS NULL
			UPDATE [dbo].[DirectoryEntry] SET [Name] = N'#' + CONVERT(nvarchar(20), @NewId) WHERE [Id] = @NewId;

/*--SpecificDataInsertion--*/
	END
	ELSE
	BEGIN
		SET @NewId = [dbo].[GetEntryId](@PathOrId);

		IF @NewId IS NULL OR NOT EXISTS (SELECT 1 FROM [dbo].[DirectoryEntry] WHERE [Id] = @NewId AND [Type] = /*--DirectoryEntryType--*/)
			RETURN 2;

		IF [dbo].[HasPermission](@UserRoles, @NewId, 2) = 0
			RETURN 3;

		SELECT @ParentId = [ParentId] FROM [dbo].[DirectoryEntry] WHERE [Id] = @NewId;

		IF @Parent IS NOT NULL
		BEGIN
			EXEC @Result = [dbo].[MakePath] @UserRoles, @Parent, @NewParentId OUTPUT;

			IF @Result <> 0
				RETURN @Result;

			IF @NewParentId <> @ParentId
			BEGIN
				IF [dbo].[HasPermission](@UserRoles, @NewParentId, 4) = 0
					RETURN 3;

				SET @ParentId = @NewParentId;
			END
		END

		IF EXISTS (SELECT 1 FROM [dbo].[DirectoryEntry] WHERE [ParentId] = @ParentId AND [Name] = @Name AND [Id] <> @NewId)
			RETURN 4;

		UPDATE [dbo].[DirectoryEntry]
		SET [ParentId] = @ParentId, [Name] = ISNULL(@Name, [Name]), [UpdatedOn] = @Now
		WHERE [Id] = @NewId;

/*--SpecificDataUpdate--*/
	END

	RETURN 0;
END
GO
