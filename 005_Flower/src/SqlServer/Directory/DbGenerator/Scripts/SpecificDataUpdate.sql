		UPDATE [dbo].[/*--EntryName--*/] SET
/*--SpecificDataSets--*/
		WHERE [DirectoryEntryId] = @NewId;
