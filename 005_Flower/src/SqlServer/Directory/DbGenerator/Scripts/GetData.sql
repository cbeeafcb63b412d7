CREATE PROCEDURE [dbo].[Get/*--EntryName--*/Data]
	@Ids [dbo].[TBigIntSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;

	SELECT
		[DirectoryEntryId],
/*--SpecificColumns--*/
	FROM [dbo].[/*--EntryName--*/]
	WHERE [DirectoryEntryId] IN (SELECT [Value] FROM @Ids);
END
GO
