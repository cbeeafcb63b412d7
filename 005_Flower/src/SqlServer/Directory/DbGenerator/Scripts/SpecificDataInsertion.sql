		INSERT INTO [dbo].[/*--EntryName--*/] ([DirectoryEntryId], /*--SpecificDataColumns--*/)
		VALUES (@NewId, /*--SpecificDataValues--*/);
