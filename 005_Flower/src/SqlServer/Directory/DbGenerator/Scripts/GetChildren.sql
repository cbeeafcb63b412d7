CREATE PROCEDURE [dbo].[Get/*--EntryName--*/Children/*--Info--*//*--Filter--*//*--Sort--*/]
	@UserRoles [dbo].[TNVarcharSet] READONLY,
	@Parent nvarchar(MAX)/*--AdditionalParamsComma-*/
/*--TypeParam--*/
/*--OffsetParam--*/
/*--LimitParam--*/
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @ParentId bigint;

	SET @ParentId = [dbo].[GetEntryId](@Parent);

	IF @ParentId IS NULL
		RETURN 1;

/*--LimitedChildrenSelect--*/

	RETURN 0;
END
GO
