DELETE FROM [dbo].[/*--EntryName--*/] WHERE [DirectoryEntryId] = @EntryId;
