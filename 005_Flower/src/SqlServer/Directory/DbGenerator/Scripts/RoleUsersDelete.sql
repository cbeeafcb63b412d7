DELETE FROM [dbo].[RoleUser] WHERE [DirectoryEntryId] = @EntryId;
